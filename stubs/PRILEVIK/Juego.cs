// Stand-in for the game PRILEVIK, which is not rebuilt here: on start it appends its file version
// (set by the build) to juego.log in its own folder, then exits.
using System;
using System.Diagnostics;
using System.IO;

static class Juego
{
    static void Main()
    {
        string yo = typeof(Juego).Assembly.Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(yo), "juego.log"),
            FileVersionInfo.GetVersionInfo(yo).FileVersion + Environment.NewLine);
    }
}
