/*
 * The start of the launcher. Main opens the window; the jobs' work that needs no window lives in
 * Core.
 */
using System;

internal class Launcher : UI
{
    [STAThread]
    static void Main(string[] args)
    {
        // Launcher.exe --preview shot.png saves the window as shot.png and ends.
        new Launcher().Open(args.Length==2&&args[0]=="--preview"?args[1]:null);
    }
}
