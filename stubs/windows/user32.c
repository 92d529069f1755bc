/* Stand-in for the user32.dll calls the setup makes, which Mono does not have. Each does nothing and
   returns as its caller expects: dragging the window by a click off the controls stays a Windows job. */
int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
int SetProcessDPIAware(void) { return 1; }
