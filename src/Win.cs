/*
 * Shows the borderless pixel-art window for setup, removal and in-game update, drawing each frame
 * into a small bitmap that OnPaint scales up by a whole number. A 15 ms WinForms timer drives
 * Frame, which runs actions queued by Later, animates the fade in and out, paints the current page
 * and steps the automated run. Pages are named by strings: Go switches page and saves the old
 * frame for a crossfade, while Btns and Chks list each page's controls in unscaled pixels for both
 * painting and hit tests. Clicks and keys go through Press, which shows the press animation and
 * calls Act shortly after if the page is unchanged. Worker threads report back through volatile
 * fields and Interlocked counters.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

namespace Elsewild {

internal partial class Win : Form {
    /// <summary>
    /// Used together in OnMouseDown so that a drag anywhere outside the controls moves the
    /// borderless window.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);

    /// <summary>
    /// W and H size the frame bitmap in unscaled pixels. S is the whole-number factor the frame is
    /// drawn at on screen.
    /// </summary>
    private int W, H, S;
    /// <summary>
    /// True in apply mode, which uses the smaller update layout.
    /// </summary>
    private readonly bool small;
    /// <summary>
    /// fb holds the frame being drawn. snap holds the last frame of the previous page while a
    /// crossfade runs.
    /// </summary>
    private Bitmap fb, snap;
    private Graphics fg;

    // Animation
    private float open;                                  // 0 closed, 1 open
    /// <summary>
    /// Selects what PaintPage, Btns, Chks and Auto do.
    /// </summary>
    private string page = "welcome";
    private float fk = 1f;                               // crossfade 0 old, 1 current
    /// <summary>
    /// T at the last page switch. Auto measures how long a page has settled from it.
    /// </summary>
    private double pageT;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// 1 while the window is showing, -1 once FadeOut has started the fade-out. It never goes back
    /// to 1.
    /// </summary>
    private int opening = 1;

    private double T { get { return clock.Elapsed.TotalSeconds; } }

    /// <summary>
    /// Starts outside the window so nothing counts as hovered before the first move.
    /// </summary>
    private Point mouse = new Point(-99, -99);
    private string hoverId;
    /// <summary>
    /// Hover blend per button id, from 0 to 1, eased toward its target each frame.
    /// </summary>
    private readonly Dictionary<string, float> hv = new Dictionary<string, float>();
    /// <summary>
    /// T at which each button id was last pressed, for the 0.22 s press fade.
    /// </summary>
    private readonly Dictionary<string, double> press = new Dictionary<string, double>();
    /// <summary>
    /// The keys match the Chk ids. InstallWork and RemoveWork read them from the worker thread.
    /// </summary>
    private readonly Dictionary<string, bool> chk = new Dictionary<string, bool> {
        { "desk", true }, { "start", true }, { "del", false }
    };

    private readonly SoundPlayer clickS, hoverS;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so Frame and everything it calls never race the
    /// form's own events.
    /// </summary>
    private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 15 };
    /// <summary>
    /// Actions due at an absolute T. Frame runs and removes them once due. Auto and the installing
    /// page treat a non-empty list as an action still pending.
    /// </summary>
    private readonly List<KeyValuePair<double, Action>> later = new List<KeyValuePair<double, Action>>();
    /// <summary>
    /// Pages already saved as screenshots, so each is saved once.
    /// </summary>
    private readonly HashSet<string> shot = new HashSet<string>();
    /// <summary>
    /// Window top that the opening and closing slide is measured from.
    /// </summary>
    private int baseY;

    // Work state, shared with the worker threads
    private volatile Manifest man;
    private volatile string err;
    private volatile string status;
    /// <summary>
    /// Workers add to doneB with Interlocked and the UI thread reads it with Interlocked.Read.
    /// needB is the total it counts toward.
    /// </summary>
    private long doneB, needB;
    /// <summary>
    /// Bar position actually drawn, trailing the real fraction.
    /// </summary>
    private float shown;
    /// <summary>
    /// Set by InstallWork and ApplyWork once they end, whether they succeeded or not.
    /// </summary>
    private volatile bool workDone;
    private PreviousInstall had;

    public Win() {
        small = App.Mode == "apply";
        W = small ? 240 : 432;
        H = small ? 124 : 295;

        Gfx.LoadFont();
        float dpi;
        using (var gg = CreateGraphics()) { dpi = gg.DpiX / 96f; }
        // Picks 4 at 175% display scaling or more, 3 from 125%, else 2, then steps down while the
        // window would exceed 92% of the work area. Example: 432×295 at S 3 is 1296×885, too tall
        // for a 1366×728 work area (limit about 670). S 2 gives 864×590, which fits.
        S = dpi >= 1.75f ? 4 : dpi >= 1.25f ? 3 : 2;
        var wa = Screen.PrimaryScreen.WorkingArea;
        while (S > 1 && (W * S > wa.Width * 0.92 || H * S > wa.Height * 0.92)) S--;

        fb = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        fg = Graphics.FromImage(fb);
        // Nearest-neighbour sampling with a half-pixel offset keeps scaled pixel art blocky
        // instead of blurred.
        fg.InterpolationMode = InterpolationMode.NearestNeighbor;
        fg.PixelOffsetMode = PixelOffsetMode.Half;
        snap = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(W * S, H * S);
        StartPosition = FormStartPosition.Manual;
        // Centres the scaled window in the primary screen's work area.
        Location = new Point(wa.Left + (wa.Width - W * S) / 2,
                             wa.Top + (wa.Height - H * S) / 2);
        baseY = Location.Y;
        Text = small ? "Updating Elsewild" : App.Mode == "uninstall" ? "Remove Elsewild" : "Elsewild Setup";
        Icon = Gfx.Icon();
        ShowInTaskbar = true;
        KeyPreview = true;
        // Starts invisible. Frame raises the opacity as open grows.
        Opacity = 0;

        // The form paints every client pixel itself from fb, so background erasing is off and
        // OnPaintBackground is empty.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        try {
            // If a sound can't be loaded, its player stays null, which Play checks.
            clickS = new SoundPlayer(Gfx.Sound("click")); clickS.Load();
            hoverS = new SoundPlayer(Gfx.Sound("hover")); hoverS.Load();
        } catch { }

        tick.Tick += delegate { Frame(); };
        tick.Start();

        // Removal opens on its confirmation page. Apply starts its work at once. Setup reads any
        // existing install for the welcome text and fetches the manifest in the background.
        if (App.Mode == "uninstall") {
            Go("remove", first: true);
        } else if (App.Mode == "apply") {
            Go("updating", first: true);
            new Thread(ApplyWork) { IsBackground = true }.Start();
        } else {
            var m = Installed.Read(App.Dir);
            if (m != null) had = new PreviousInstall { version = m.version };
            Go("welcome", first: true);
            new Thread(LoadManifest) { IsBackground = true }.Start();
        }
    }

    protected override CreateParams CreateParams {
        get {
            CreateParams p = base.CreateParams;
            p.Style |= 0x00020000;                        // WS_MINIMIZEBOX
            p.ClassStyle |= 0x00020000;                   // CS_DROPSHADOW
            return p;
        }
    }

    // ---------------- pages

    private void Go(string p, bool first = false) {
        // On a real switch the current frame is copied into snap and fk reset to 0, so Frame fades
        // the old page out over the new one. The first page has nothing to fade from.
        if (!first) {
            using (var sg = Graphics.FromImage(snap)) {
                sg.Clear(Color.Transparent);
                sg.DrawImage(fb, 0, 0, W, H);
            }
            fk = 0f;
        }
        page = p;
        pageT = T;
        // Clears hover so no button on the new page starts lit.
        hoverId = null;
    }

    /// <summary>
    /// Queues an action for s seconds from now. Frame runs it on the UI thread.
    /// </summary>
    private void Later(double s, Action a) { later.Add(new KeyValuePair<double, Action>(T + s, a)); }

    private static float Ease(float k) {
        k = Math.Max(0f, Math.Min(1f, k));
        // Clamps to 0..1, then smoothstep. Example: 0.5 gives 0.5, and 0.25 gives 0.15625.
        return k * k * (3f - 2f * k);
    }

    // ---------------- buttons and checks, in cover pixels

    private List<Btn> Btns() {
        // The list is rebuilt on each call, so painting, hit tests and keys always see the current
        // page and err state.
        switch (page) {
            case "welcome":
                // After an error, retry takes the place of options and install.
                return err != null
                    ? new List<Btn> { new Btn("x", 410, 4, "quit"), new Btn("retry", 342, 261, "retry") }
                    : new List<Btn> { new Btn("x", 410, 4, "quit"),
                                      new Btn("options", 270, 261, "options"),
                                      new Btn("install", 342, 261, "install") };
            case "options":
                return new List<Btn> { new Btn("x", 410, 4, "quit"), new Btn("change", 286, 105, "change"),
                                      new Btn("back", 90, 222, "welcome"), new Btn("install", 268, 222, "install") };
            case "done":
                return new List<Btn> { new Btn("close", 270, 263, "quit"), new Btn("play", 342, 263, "play") };
            case "failed":
                return new List<Btn> { new Btn("close", 270, 263, "quit"), new Btn("retry", 342, 263, "install") };
            case "remove":
                return new List<Btn> { new Btn("keep", 90, 207, "quit"), new Btn("remove", 268, 207, "removing") };
            case "removed":
                return new List<Btn> { new Btn("close", 278, 207, "quit") };
            case "rfailed":
                return new List<Btn> { new Btn("close", 194, 207, "quit"), new Btn("retry", 268, 207, "removing") };
            default:
                return new List<Btn>();
        }
    }
    private List<Chk> Chks() {
        if (page == "options") return new List<Chk> { new Chk("desk", 90, 135, 180), new Chk("start", 90, 152, 180) };
        if (page == "remove") return new List<Chk> { new Chk("del", 90, 150, 200) };
        return new List<Chk>();
    }

    /// <summary>
    /// Enter presses the last listed button other than the cross: install on welcome, play on done,
    /// remove on the remove page.
    /// </summary>
    private string EnterAct() {
        var b = Btns().LastOrDefault(x => x.id != "x");
        return b == null ? null : b.id;
    }
    /// <summary>
    /// Escape presses the first of cross, back, keep or close in list order. On options that is the
    /// cross, so Escape quits there.
    /// </summary>
    private string EscAct() {
        var b = Btns().FirstOrDefault(x => x.id == "x" || x.id == "back" || x.id == "keep" || x.id == "close");
        return b == null ? null : b.id;
    }

    private void Act(string a) {
        switch (a) {
            case "quit": FadeOut(); break;
            case "options": Go("options"); break;
            case "welcome": Go("welcome"); break;
            case "retry":
                // With man cleared, the welcome page shows "Finding the latest version..." until
                // the new fetch returns.
                err = null; man = null; status = null;
                new Thread(LoadManifest) { IsBackground = true }.Start();
                break;
            case "change":
                using (var d = new FolderBrowserDialog {
                    Description = "Choose where to install Elsewild.",
                    SelectedPath = Directory.Exists(App.Dir) ? App.Dir : Path.GetDirectoryName(App.Dir)
                }) {
                    if (d.ShowDialog(this) == DialogResult.OK) {
                        string s = d.SelectedPath;
                        // Adds an Elsewild subfolder unless the chosen folder already has that
                        // name, so picking C:\Games gives C:\Games\Elsewild.
                        App.Dir = Path.GetFileName(s).Equals("Elsewild", StringComparison.OrdinalIgnoreCase)
                                  ? s : Path.Combine(s, "Elsewild");
                    }
                }
                break;
            case "install":
                // Ignored until a manifest has loaded.
                if (man == null) break;
                // Progress state is reset before the worker starts, so a retry from the failed
                // page begins at zero.
                err = null; doneB = 0; needB = 0; shown = 0f; workDone = false;
                Go("installing");
                new Thread(InstallWork) { IsBackground = true }.Start();
                break;
            case "play":
                try {
                    Process.Start(new ProcessStartInfo(Path.Combine(App.Dir, App.ExeName))
                        { WorkingDirectory = App.Dir, UseShellExecute = false });
                } catch (Exception e) { App.Log("play: " + e.Message); }
                FadeOut();
                break;
            case "removing":
                Go("removing");
                new Thread(RemoveWork) { IsBackground = true }.Start();
                break;
        }
    }

    private void FadeOut() {
        // baseY is taken from the current top only on the first call, so later calls don't restart
        // the slide.
        if (opening == 1) baseY = Top;
        opening = -1;
    }

    // ---------------- frame

    private void Frame() {
        double t = T;
        // Walks backward so RemoveAt skips nothing. An action queued while the loop runs lands
        // past i and waits for a later frame.
        for (int i = later.Count - 1; i >= 0; i--)
            if (later[i].Key <= t) { var a = later[i].Value; later.RemoveAt(i); a(); }

        if (opening == 1) {
            open = Math.Min(1f, open + 0.05f);                 // about 0.3s
        } else {
            open = Math.Max(0f, open - 0.0625f);               // about 0.25s
            // Once fully faded, the timer stops and the application exits. In uninstall mode with
            // App.FromTemp set, it first starts SelfDelete.
            if (open <= 0f) {
                tick.Stop();
                Hide();
                if (App.Mode == "uninstall" && App.FromTemp) SelfDelete();
                Application.Exit();
                return;
            }
        }
        Opacity = Ease(open);
        // Slides the window up into place while opening and down while closing, by up to 8
        // unscaled pixels. Example: at open 0.5 the offset is 4*S.
        if (open < 1f) Top = baseY + (int)Math.Round((1f - Ease(open)) * 8f * S);

        if (fk < 1f) fk = Math.Min(1f, fk + 1f / 14f);         // crossfade over 14 frames

        var g = fg;
        // SourceCopy makes the fill replace every pixel of fb, alpha included. The page is then
        // drawn with normal blending.
        g.CompositingMode = CompositingMode.SourceCopy;
        Gfx.Fill(g, Color.Black, 0, 0, W, H);
        g.CompositingMode = CompositingMode.SourceOver;
        PaintPage(g, t);
        if (fk < 1f) Gfx.Draw(g, snap, 0, 0, 1f - Ease(fk));   // old fades out over the new

        // The 1-pixel border is drawn after the crossfade, so it never fades.
        Gfx.Fill(g, Gfx.Ink, 0, 0, W, 1);
        Gfx.Fill(g, Gfx.Ink, 0, H - 1, W, 1);
        Gfx.Fill(g, Gfx.Ink, 0, 0, 1, H);
        Gfx.Fill(g, Gfx.Ink, W - 1, 0, 1, H);

        // Invalidate leads to OnPaint, which shows this frame.
        Invalidate();
        Auto(t);
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.CompositingMode = CompositingMode.SourceCopy;
        // Scales fb up by S with SourceCopy, covering every client pixel.
        g.DrawImage(fb, new Rectangle(0, 0, W * S, H * S), 0, 0, W, H, GraphicsUnit.Pixel);
    }
    protected override void OnPaintBackground(PaintEventArgs e) { }

    // ---------------- shared cover parts

    private void Strip(Graphics g, int y0) {
        Gfx.Fill(g, Color.FromArgb(128, 8, 6, 12), 0, y0 - 1, W, 1);
        Gfx.Fill(g, Gfx.Strip, 0, y0, W, H - y0);
        Gfx.Fill(g, Gfx.Edge, 0, y0, W, 1);
    }
    private void Dim(Graphics g) { Gfx.Fill(g, Color.FromArgb(158, 8, 6, 12), 0, 0, W, H); }

    private void Bar(Graphics g, int x, int y, int w, float p, string pct, int px) {
        Gfx.Frame(g, x, y, w, 8, Color.FromArgb(204, 8, 6, 12), Gfx.CardEdge);
        // Fill width counts only the pixels inside the 1-pixel frame. Example: w 364 at p 0.5
        // fills 181. px is where the percent text is drawn.
        int wf = (int)Math.Round((w - 2) * p);
        Gfx.Fill(g, Gfx.Gold, x + 1, y + 1, wf, 6);
        Gfx.Fill(g, Gfx.GoldL, x + 1, y + 1, wf, 1);
        Gfx.Fill(g, Gfx.GoldD, x + 1, y + 6, wf, 1);
        Gfx.Shadow(g, pct, px, y - 3, Gfx.Text, 1f);
    }

    // Hops while busy, stands and now and then blinks otherwise.
    private void Wanderer(Graphics g, float x, int foot, double t, bool hop) {
        // While hopping, the frame number cycles 00 to 15 twice a second. Standing, the blink
        // image shows for the last 0.15 s of each 3.2 s.
        Bitmap f = hop ? Gfx.Get("w" + ((int)((t * 2.0) % 1 * 16)).ToString("00")) : Gfx.Get(t % 3.2 > 3.05 ? "blink" : "stand");
        Gfx.Draw(g, f, (int)Math.Round(x) - 12, foot - 26);
    }

    /// <summary>
    /// Rounds to whole mebibytes with a floor of 1, so 300 KB reads as 1 MB.
    /// </summary>
    private static string Mb(long b) { return Math.Max(1, (int)Math.Round(b / 1048576.0)) + " MB"; }

    // ---------------- pages

    private void PaintPage(Graphics g, double t) {
        // The small update layout has no pages or buttons: title, status or error, and bar.
        if (small) {
            Gfx.Draw(g, Gfx.Get("small"), 0, 0);
            Strip(g, 72);
            string v = man != null ? man.version : "";
            Gfx.Shadow(g, err != null ? "The update stopped." : "Updating to " + v,
                       12, 80, err != null ? Gfx.Red : Gfx.Text);
            if (err != null) Gfx.Txt(g, err, 12, 92, Gfx.Faint);
            else if (status != null) Gfx.Txt(g, status, 12, 92, Gfx.Faint);
            float tp = needB > 0 ? (float)Interlocked.Read(ref doneB) / needB : 0f;
            // Closes 18% of the gap to the real fraction each frame, so the bar glides rather than
            // jumps.
            shown += (Math.Min(1f, tp) - shown) * 0.18f;
            Bar(g, 12, 108, 180, shown, (int)(shown * 100) + "%", 198);
            // Stops hopping once the bar is full or an error appears.
            Wanderer(g, 13 + 178 * shown, 107, t, shown < 0.999f && err == null);
            return;
        }

        Gfx.Draw(g, Gfx.Get("cover"), 0, 0);
        Strip(g, 243);
        // These pages draw their panel over a darkened cover.
        bool modal = page == "options" || page == "remove" || page == "removing"
                  || page == "removed" || page == "rfailed";
        if (modal) Dim(g);

        switch (page) {
            case "welcome":
                Gfx.Shadow(g, man != null ? "Elsewild " + man.version : "Elsewild", 14, 257, Gfx.Text);
                // Error first, then loading, then a comparison with any installed version, else
                // the space needed.
                string sub = err != null ? err
                           : man == null ? "Finding the latest version..."
                           : had != null
                             ? (had.version == man.version
                                ? "This version is installed. INSTALL checks its files."
                                : "Installed: " + had.version + ". INSTALL updates it.")
                             : "Needs about " + Mb(man.Size) + " of space.";
                Gfx.Txt(g, sub, 14, 270, err != null ? Gfx.Red : Gfx.Faint);
                break;

            case "options":
                Gfx.Draw(g, Gfx.Get("win_options"), 76, 50);
                Gfx.Txt(g, "Install to", 90, 94, Gfx.Mute);
                Gfx.Draw(g, Gfx.Get("pathbox"), 90, 105);
                Gfx.Txt(g, Gfx.FitLeft(App.Dir, 182), 95, 111, Gfx.Body);
                Gfx.Txt(g, "Put Elsewild on the desktop", 106, 137, Gfx.Body);
                Gfx.Txt(g, "Put Elsewild in the Start menu", 106, 154, Gfx.Body);
                Gfx.Txt(g, "Your worlds and saves are kept elsewhere.", 90, 176, Gfx.Faint);
                break;

            case "installing":
                float tp = needB > 0 ? (float)Interlocked.Read(ref doneB) / needB : 0f;
                // Once work is done the target is full even if doneB fell short, so the bar always
                // finishes.
                if (workDone) tp = 1f;
                shown += (Math.Min(1f, tp) - shown) * 0.12f;
                // Snapping to 1 lets the shown >= 1f test below pass; easing alone only approaches
                // 1.
                if (workDone && shown > 0.995f) shown = 1f;
                Gfx.Shadow(g, status ?? "Installing Elsewild", 14, 249, Gfx.Text);
                if (needB > 0) {
                    string k = Mb(Interlocked.Read(ref doneB)) + " of " + Mb(needB);
                    Gfx.Txt(g, k, 418 - Gfx.TextW(k), 249, Gfx.Faint);
                }
                Bar(g, 14, 279, 364, shown, (int)(shown * 100) + "%", 384);
                Wanderer(g, 15 + 362 * shown, 278, t, shown < 0.999f);
                // The later check keeps this from being queued again every frame during the 0.6 s
                // wait. The page test drops it if the page changed meanwhile.
                if (workDone && shown >= 1f && !later.Any()) {
                    Later(0.6, delegate { if (page == "installing") Go(err == null ? "done" : "failed"); });
                }
                break;

            case "done":
                Wanderer(g, 24, 277, t, false);
                Gfx.Shadow(g, "Elsewild is installed.", 40, 258, Gfx.Text);
                Gfx.Txt(g, "Ready to play.", 40, 271, Gfx.Faint);
                break;

            case "failed":
                Gfx.Shadow(g, "The install stopped.", 14, 258, Gfx.Red);
                Gfx.Txt(g, err ?? "", 14, 271, Gfx.Faint);
                break;

            case "remove":
                Gfx.Draw(g, Gfx.Get("win_remove"), 76, 63);
                Gfx.Txt(g, "Elsewild will be removed from this PC.", 90, 107, Gfx.Body);
                Gfx.Txt(g, "Your worlds and saves are kept, so they are", 90, 120, Gfx.Faint);
                Gfx.Txt(g, "there if you install it again.", 90, 131, Gfx.Faint);
                Gfx.Txt(g, "Also delete my worlds and saves", 106, 152, Gfx.Red);
                break;
            case "removing":
                Gfx.Draw(g, Gfx.Get("win_remove"), 76, 63);
                Gfx.Txt(g, "Removing Elsewild...", 90, 115, Gfx.Body);
                break;
            case "removed":
                Gfx.Draw(g, Gfx.Get("win_remove"), 76, 63);
                Gfx.Txt(g, "Elsewild is removed.", 90, 115, Gfx.Body);
                Gfx.Txt(g, chk["del"] ? "Your worlds and saves are deleted too." : "Thank you for playing.", 90, 128, Gfx.Faint);
                break;
            case "rfailed":
                Gfx.Draw(g, Gfx.Get("win_remove"), 76, 63);
                Gfx.Txt(g, "Elsewild could not be removed.", 90, 115, Gfx.Red);
                Gfx.Txt(g, err ?? "", 90, 128, Gfx.Faint);
                break;
        }

        // Checkboxes show their state from chk.
        foreach (var c in Chks()) Gfx.Draw(g, Gfx.Get(chk[c.id] ? "chk1" : "chk0"), c.x, c.y);

        // Buttons last, above the dim. Order: normal, then hover asset, then press asset.
        foreach (var b in Btns()) {
            float k;
            hv.TryGetValue(b.id, out k);
            // Moves 25% of the way each frame toward 1 under the pointer or 0 elsewhere.
            k += ((hoverId == b.id ? 1f : 0f) - k) * 0.25f;
            hv[b.id] = k;
            double pt;
            // Press alpha falls from 1 to 0 over 0.22 s after the press.
            float pa = press.TryGetValue(b.id, out pt) ? Math.Max(0f, 1f - (float)((T - pt) / 0.22)) : 0f;
            Gfx.Draw(g, b.N, b.x, b.y);
            Gfx.Draw(g, Gfx.Get("btn_" + b.id + "_h"), b.x, b.y, k);
            Gfx.Draw(g, Gfx.Get("btn_" + b.id + "_p"), b.x, b.y, pa);
        }
    }

    // ---------------- input

    private Point Ui(Point p) { return new Point(p.X / S, p.Y / S); }

    private Btn BtnAt(Point u) {
        // Buttons ignore the pointer during a crossfade or while the window is under 90% open, so
        // no click lands on a page being left.
        if (fk < 1f || open < 0.9f) return null;
        return Btns().FirstOrDefault(b => u.X >= b.x && u.X < b.x + b.W && u.Y >= b.y && u.Y < b.y + b.H);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        mouse = Ui(e.Location);
        var b = BtnAt(mouse);
        string id = b == null ? null : b.id;
        if (id != hoverId && id != null) Play(hoverS);
        hoverId = id;
        // Hand cursor over any button or checkbox hit area.
        Cursor = b != null || Chks().Any(c => In(c, mouse)) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e) { hoverId = null; }

    private static bool In(Chk c, Point u) {
        // The hit area runs from 2 pixels left of and above the box to c.w right and 12 rows below
        // its top, in unscaled pixels.
        return u.X >= c.x - 2 && u.X < c.x + c.w && u.Y >= c.y - 2 && u.Y < c.y + 13;
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        Point u = Ui(e.Location);
        var b = BtnAt(u);
        if (b != null) { Press(b); return; }
        var c = Chks().FirstOrDefault(x => In(x, u));
        // Checkboxes also ignore clicks during a crossfade.
        if (c != null && fk >= 1f) {
            chk[c.id] = !chk[c.id];
            Play(clickS);
            return;
        }
        // Anywhere else drags the window: WM_NCLBUTTONDOWN on HTCAPTION.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    private void Press(Btn b) {
        // The action runs 0.14 s later so the press animation shows first. It is dropped if the
        // page changed meanwhile.
        press[b.id] = T;
        Play(clickS);
        string a = b.act;
        string from = page;
        Later(0.14, delegate { if (page == from) Act(a); });
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        // Only Enter and Escape map to buttons, and only once a crossfade has finished.
        string id = e.KeyCode == Keys.Return ? EnterAct() : e.KeyCode == Keys.Escape ? EscAct() : null;
        var b = id == null ? null : Btns().FirstOrDefault(x => x.id == id);
        if (b != null && fk >= 1f) Press(b);
    }

    private void Play(SoundPlayer p) {
        // A missing player or a playback error is silently skipped.
        try { if (p != null) p.Play(); } catch { }
    }

    private void Auto(double t) {
        // Screenshots are PNG, one per page, drawn at 2x straight from the frame buffer.
        if (App.ShotDir != null && fk >= 1f && open >= 1f && !shot.Contains(page) && t - pageT > 0.5) {
            // The installing page and the small window wait until the bar passes 45%, so the shot
            // shows progress.
            if (page != "installing" || shown > 0.45f) {
                if (!small || shown > 0.45f) {
                    shot.Add(page);
                    Directory.CreateDirectory(App.ShotDir);
                    using (var b = new Bitmap(W * 2, H * 2))
                    using (var g = Graphics.FromImage(b)) {
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(fb, new Rectangle(0, 0, W * 2, H * 2), 0, 0, W, H, GraphicsUnit.Pixel);
                        b.Save(Path.Combine(App.ShotDir, (small ? "apply_" : "") + page + ".png"),
                               System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
        }

        // The automated run presses one button per page, 1.2 s after the page settles, and only
        // when no queued action is pending.
        if (!App.Auto || fk < 1f || open < 1f || t - pageT < 1.2 || later.Any()) return;
        string want = null;
        // On welcome it visits options first while no screenshot of options exists.
        if (page == "welcome" && man != null) want = (App.ShotDir != null && !shot.Contains("options")) ? "options" : "install";
        else if (page == "options") want = "install";
        else if (page == "done") want = App.AutoPlay ? "play" : "close";
        else if (page == "failed" || page == "removed" || page == "rfailed") want = "close";
        else if (page == "remove") want = "remove";
        var btn = want == null ? null : Btns().FirstOrDefault(x => x.id == want);
        if (btn == null) return;
        // Pushing pageT ahead stops Auto pressing again until Go resets it. If the press never
        // changes page, no second press comes.
        pageT = t + 99;
        Press(btn);
    }
}
}
