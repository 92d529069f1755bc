// Stand-in for the game, Elsewild.exe: each start appends one line with its arguments to started.txt
// in its own folder, then ends.
using System;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args) + Environment.NewLine);
    }
}
