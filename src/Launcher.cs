/*
 * The start of the launcher. Main opens the window, and Loaded wires its buttons to the jobs: choose
 * the game folder, check for an update, install it, play, and open the folder. The jobs' work that
 * needs no window lives in Core; this class reads the boxes, calls Core and shows the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;

internal class Launcher : UI
{
    /// <summary>
    /// The game folder and the update address are kept here between runs, beside launcher.log.
    /// </summary>
    static readonly string Settings=Path.Combine(Core.Local,"Relay07");
    Core.Release release;string source;
    string Folder{get{return Edit("Folder").Text.Trim();}}
    [STAThread]
    static void Main(string[] args)
    {
        // Launcher.exe --preview shot.png saves the window as shot.png and ends.
        new Launcher().Open(args.Length==2&&args[0]=="--preview"?args[1]:null);
    }
    void Keep()
    {
        Core.Write(Path.Combine(Settings,"folder.txt"),Folder);Core.Write(Path.Combine(Settings,"address.txt"),Edit("Address").Text.Trim());
    }
    protected override void Loaded()
    {
        Edit("Folder").Text=Core.Read(Path.Combine(Settings,"folder.txt"));Edit("Address").Text=Core.Read(Path.Combine(Settings,"address.txt"));
        Wire("Browse",delegate{Edit("Folder").Text=BrowseForFolder(Folder);Keep();});
        Wire("Check",Check);
        Wire("Update",Update);
        Wire("Play",delegate{Core.Play(Folder);});
        Wire("Open",delegate{Core.Browse(Folder);});
    }
    void Check()
    {
        Keep();source=Core.Source(Edit("Address").Text);release=Core.Check(source);var installed=Core.Installed(Folder);
        Txt("Release").Text=release.Title+" "+release.Version+"\n"+release.Date+"\n\n"+release.Notes+"\n\nDownload "+Core.Size(release.Download)+", "+Core.Size(release.Disk)+" on disk";
        // Nothing installed counts as older than any release.
        var newer=installed==null||release.Version>installed;
        Txt("Status").Text=newer?"Version "+release.Version+" is available.":"Version "+installed+" is up to date.";
        Show("Update",newer);
    }
    void Update()
    {
        // The install runs off the dispatcher; its failure comes back to it to be shown.
        var folder=Folder;var checkedRelease=release;var from=source;
        Task.Run(delegate{Core.Install(checkedRelease,from,folder,Report);}).ContinueWith(t=>{if(t.IsFaulted)window.Dispatcher.Invoke(delegate{Error(t.Exception);});});
    }
}
