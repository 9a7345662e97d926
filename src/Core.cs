/*
 * Shared plumbing for the launcher window and its update checks. UI loads its XAML window and
 * shared resources from embedded assets, looks up named controls by name, sends button errors to a
 * message box, and can render the window off screen to a PNG instead of showing it. Core holds the
 * release rules. Release checks an RSA signature over a signed XML envelope before it reads the
 * version, the block hashes and the per-file hashes and sizes. CheckName and Destination keep
 * every listed path under the game folder, while hashing, temp-file text writes, and version and
 * address parsing are small helpers both classes use. Check, Install and Play are the launcher's
 * jobs that need no window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Documents;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Base for the launcher window. Subclasses call Open, which blocks in app.Run until the window
/// closes, and override Loaded for work that needs the live window.
/// </summary>
internal class UI
{
    protected Window window;
    /// <summary>
    /// These lookups need window, which is set by Open, so they cannot be used before Open runs.
    /// </summary>
    protected Button Btn(string n){return (Button)window.FindName(n);}
    protected TextBox Edit(string n){return (TextBox)window.FindName(n);}
    protected TextBlock Txt(string n){return (TextBlock)window.FindName(n);}
    protected FrameworkElement El(string n){return (FrameworkElement)window.FindName(n);}
    protected void Show(string n,bool visible){El(n).Visibility=visible?Visibility.Visible:Visibility.Collapsed;}
    protected void Wire(string n,Action action)
    {
        // An exception from any wired click handler is shown as a warning instead of escaping the
        // dispatcher.
        Btn(n).Click+=delegate{try{action();}catch(Exception e){Error(e);}};
    }
    protected void Error(Exception ex)
    {
        Log(ex);MessageBox.Show(window,Core.Message(ex),"Relay 07",MessageBoxButton.OK,MessageBoxImage.Warning);
    }
    protected virtual void Loaded(){}
    /// <summary>
    /// When preview is a file path, the window is drawn off screen and saved there as a PNG instead
    /// of being left open.
    /// </summary>
    protected void Open(string preview=null)
    {
        // The Application and its shared dictionary exist before the window is parsed, so resource
        // lookups in the window can fall back to them.
        var app=new Application{Resources=(ResourceDictionary)XamlReader.Parse(Core.Text("Common.xaml"))};
        window=(Window)XamlReader.Parse(Core.Text("ui.xaml"));
        var source=new BitmapImage();
        // OnLoad decodes the whole stream during EndInit, so the image stays valid after the using
        // block disposes the stream, and Freeze makes it read-only.
        using(var stream=Core.Asset("Cover.png"))
        {
            source.BeginInit();source.CacheOption=BitmapCacheOption.OnLoad;source.StreamSource=stream;source.EndInit();source.Freeze();
        }
        ((Image)El("Hero")).Source=source;
        // Shrinks but never enlarges. A 1600x900 window on a 1280x720 work area gives fit 0.8 and
        // becomes 1280x720.
        var area=SystemParameters.WorkArea;double fit=Math.Min(1.0,Math.Min(area.Width/window.Width,area.Height/window.Height));
        window.Width*=fit;window.Height*=fit;
        window.Icon=System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.Icon.ExtractAssociatedIcon(AssemblyPath).Handle,System.Windows.Int32Rect.Empty,System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        window.Loaded+=delegate{Loaded();};
        if(preview!=null)
        {
            // The preview window is placed far off screen, not activated and kept out of the
            // taskbar, so the capture stays out of the user's way.
            window.ShowInTaskbar=false;window.ShowActivated=false;window.WindowStartupLocation=WindowStartupLocation.Manual;window.Left=-20000;window.Top=-20000;
            // The two-second wait gives the window time to load and lay out before rendering, and
            // the timer is stopped first so it fires only once.
            var capture=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
            capture.Tick+=delegate
            {
                capture.Stop();
                var element=(FrameworkElement)window.Content;element.UpdateLayout();
                // Renders at 96 DPI using the content's layout size truncated to whole pixels.
                // Closing the window afterwards lets app.Run return.
                var image=new RenderTargetBitmap((int)element.ActualWidth,(int)element.ActualHeight,96,96,PixelFormats.Pbgra32);
                image.Render(element);
                var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));
                using(var output=new FileStream(preview,FileMode.Create,FileAccess.Write))encoder.Save(output);
                window.Close();
            };
            capture.Start();
        }
        app.Run(window);
    }
    protected static string AssemblyPath{get{return Assembly.GetExecutingAssembly().Location;}}
    protected void Report(string message,double fraction)
    {
        // Can be called from background tasks because the update is queued on the window's
        // dispatcher, and calls made before Open are dropped.
        if(window==null)return;
        window.Dispatcher.InvokeAsync(delegate
        {
            // fraction is clamped to 0..1, so 1.3 fills the whole track and -0.2 empties it.
            Txt("Status").Text=message;El("Progress").Width=Math.Max(0,Math.Min(1,fraction))*El("Track").ActualWidth;
        });
    }
    protected static string BrowseForFolder(string initial)
    {
        using(var d=new System.Windows.Forms.FolderBrowserDialog())
        {
            d.Description="Choose the packaged Windows folder containing "+Core.Game;d.SelectedPath=initial;d.ShowNewFolderButton=false;
            // Cancelling the dialog returns the initial folder unchanged.
            return d.ShowDialog()==System.Windows.Forms.DialogResult.OK?d.SelectedPath:initial;
        }
    }
    /// <summary>
    /// Appends the full exception text to launcher.log under local app data. Any failure while
    /// logging is swallowed so it cannot replace the error being reported.
    /// </summary>
    protected static void Log(Exception ex)
    {
        try
        {
            var folder=Path.Combine(Core.Local,"Relay07");Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder,"launcher.log"),DateTime.Now+" "+ex+Environment.NewLine);
        }
        catch{}
    }
}
internal static class Core
{
    public const string Game="FPSUE5AME.exe";
    public const string Binary="FPSUE5AME/Binaries/Win64/FPSUE5AME.exe";
    /// <summary>
    /// Size of each downloaded part. A release's part count must equal Download divided by this,
    /// rounded up.
    /// </summary>
    public const int Block=16777216;
    /// <summary>
    /// Caps the characters Xml will read from any document.
    /// </summary>
    public const int MaxMeta=4194304;
    /// <summary>
    /// A release description that is read only after its signature checks out. Every failure
    /// surfaces as InvalidDataException with one generic message, and the original error is kept as
    /// the inner exception.
    /// </summary>
    public sealed class Release
    {
        public string Raw;public string Notes;public string Title;public string Date;public long Download;public long Disk;
        public Version Version;public List<string> Parts = new List<string>();
        /// <summary>
        /// Keys compare case-insensitively, so two file entries that differ only by case make Add
        /// throw.
        /// </summary>
        public Dictionary<string,string> Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string,long> Lengths=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
        public Release(string text)
        {
            Raw=text;
            try
            {
                var envelope=Xml(text);
                // The envelope holds base64 content and a signature. The signature is checked over
                // the decoded content bytes with SHA256 before that content is parsed at all.
                var content=Convert.FromBase64String(envelope.Element("content").Value);
                using(var verifier=Verifier())
                if(!verifier.VerifyData(content,"SHA256",Convert.FromBase64String(envelope.Element("signature").Value)))
                    throw new InvalidDataException("Invalid release signature.");
                var xml=Xml(Encoding.UTF8.GetString(content));
                // A missing attribute or element makes its cast or .Value throw, and the catch
                // turns that into a verification failure.
                if(xml.Name!="relay07"||(int)xml.Attribute("schema")!=1)throw new InvalidDataException();
                Version=Number((string)xml.Attribute("version"));Title=xml.Element("title").Value;
                Notes=xml.Element("notes").Value;Date=xml.Element("date").Value;Download=(long)xml.Attribute("size");
                foreach(var item in xml.Elements("part"))
                {
                    // Each part must be a lowercase 64-character hex hash, the same form Hex
                    // produces.
                    if(!Regex.IsMatch(item.Value,"^[0-9a-f]{64}$"))throw new InvalidDataException();
                    Parts.Add(item.Value);
                }
                // Example: a Download of 40,000,000 with 16,777,216-byte blocks gives
                // (40,000,000+16,777,215)/16,777,216 = 3, so exactly three part elements are
                // required.
                if(Download<1||Download>137438953472L||(Download+Block-1)/Block!=Parts.Count)throw new InvalidDataException();
                foreach(var file in xml.Elements("file"))
                {
                    var name=(string)file.Attribute("name");CheckName(name);
                    var size=(long)file.Attribute("size");
                    if(size<0||size>137438953472L||!Regex.IsMatch(file.Value,"^[0-9a-f]{64}$"))throw new InvalidDataException();
                    // checked makes an overflowing total throw instead of wrapping.
                    Lengths.Add(name,size);Files.Add(name,file.Value);Disk=checked(Disk+size);
                }
                // A release must list both Game and Binary, and its total unpacked size is capped.
                if(!Files.ContainsKey(Game)||!Files.ContainsKey(Binary)||Disk>274877906944L)throw new InvalidDataException();
            }
            catch(Exception e){throw new InvalidDataException("This update could not be verified. Check the release folder or website address.",e);}
        }
    }
    public static Stream Asset(string s){return Assembly.GetExecutingAssembly().GetManifestResourceStream(s);}
    public static string Text(string s){using(var r=new StreamReader(Asset(s)))return r.ReadToEnd();}
    public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    public static string Hash(Stream s) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(s)); }
    public static string Hash(byte[] b) { using (var m = new MemoryStream(b)) return Hash(m); }
    public static string HashFile(string p) { using (var f = File.OpenRead(p)) return Hash(f); }
    /// <summary>
    /// Sizes below 1 GiB show in MB with one decimal, otherwise in GB with two: 1,572,864 gives 1.5
    /// MB and 2,147,483,648 gives 2.00 GB.
    /// </summary>
    public static string Size(long n) { return n < 1024L * 1024 * 1024 ? (n / 1048576.0).ToString("0.0") + " MB" : (n / 1073741824.0).ToString("0.00") + " GB"; }
    public static string Read(string p)
    {
        // A missing file reads as an empty string, and the content is trimmed.
        return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
    }
    public static void Write(string path, string text)
    {
        // The text goes to a uniquely named temp file beside the target first, so a failed write
        // leaves any existing file untouched. UTF-8 is written without a BOM.
        Directory.CreateDirectory(Path.GetDirectoryName(path)); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    public static Version Number(string s)
    {
        // Requires exactly three dot-separated parts of at most six digits with no leading zeros:
        // 0.1.1 passes, while 01.1.1 and 1.2 fail.
        Version v; if (s == null || !Regex.IsMatch(s, @"^(0|[1-9]\d{0,5})\.(0|[1-9]\d{0,5})\.(0|[1-9]\d{0,5})$") || !Version.TryParse(s, out v)) throw new InvalidDataException("Enter a version like 0.1.1."); return v;
    }
    public static string Web(string s)
    {
        // Requires an absolute HTTPS address with a host and no query, fragment or user info. The
        // result ends in exactly one slash so that file names can be appended to it.
        Uri u;if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out u) || u.Scheme != "https" || u.Host.Length == 0 || !string.IsNullOrEmpty(u.Query + u.Fragment + u.UserInfo)) throw new InvalidDataException("Enter the HTTPS folder address without a password, query or fragment.");
        return u.AbsoluteUri.TrimEnd('/') + "/";
    }
    public static RSACryptoServiceProvider Verifier()
    {
        // The ephemeral key keeps the imported public key out of the persistent key store.
        var key = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey });
        key.ImportCspBlob(Convert.FromBase64String(Text("public.txt")));return key;
    }
    static XElement Xml(string text)
    {
        // DTDs are refused, no external resolver is used, and reading fails past MaxMeta
        // characters.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxMeta }; using (var r = XmlReader.Create(new StringReader(text), settings)) return XElement.Load(r);
    }
    public static void CheckName(string name)
    {
        // Release paths use forward slashes only, so any backslash is rejected outright.
        if (string.IsNullOrEmpty(name) || name.Length > 2048 || name.IndexOf('\\') >= 0) throw new InvalidDataException("Invalid release path.");
        // Empty segments, and segments ending in a dot or a space, fail. This also rules out . and
        // .. and leading, trailing or doubled slashes. Reserved device names fail with or without
        // an extension, such as NUL or com1.txt.
        foreach (var part in name.Split('/')) if (part.Length == 0 || part.Length > 255 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Unsafe file in release.");
        // The prefix checks are ordinal and case-sensitive, so engine/x is refused.
        if (name != Game && name != "NOTICES.txt" && !name.StartsWith("Engine/", StringComparison.Ordinal) && !name.StartsWith("FPSUE5AME/", StringComparison.Ordinal)) throw new InvalidDataException("Release includes a file outside the game.");
    }
    public static string Destination(string root, string rel)
    {
        // home always ends in one separator, so a sibling folder such as C:\GamesOld cannot pass
        // the prefix test for C:\Games. Example: root C:\Games with Engine/a.dll resolves to
        // C:\Games\Engine\a.dll. The separator is the system's, a backslash on Windows.
        CheckName(rel);var sep=Path.DirectorySeparatorChar;var home=Path.GetFullPath(root).TrimEnd(sep)+sep;var full=Path.GetFullPath(Path.Combine(home,rel.Replace('/',sep)));
        if(!full.StartsWith(home,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Invalid install path.");return full;
    }
    public static string Message(Exception ex)
    {
        // Task code wraps failures in AggregateException, so it is unwrapped first to give network
        // failures and timeouts their readable text; any other exception shows its own message.
        // It lives in Core, which needs no window, so the text is tested under Mono.
        if(ex is AggregateException)ex=ex.GetBaseException();
        if(ex is HttpRequestException)return "Cannot reach the update site. Check your connection and the HTTPS address.";
        if(ex is TaskCanceledException)return "The update site took too long to respond.";
        return ex.Message;
    }
    public static void Browse(string dir)
    {
        // The folder is quoted so a path with spaces reaches the file browser as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe","\"" + dir + "\""){UseShellExecute=true});
    }
    public static void Play(string folder)
    {
        // The game finds its content relative to its working directory, so it starts in its folder.
        Process.Start(new ProcessStartInfo(Path.Combine(folder,Game)){WorkingDirectory=folder,UseShellExecute=false});
    }
    /// <summary>
    /// The release source is the HTTPS folder of the update site, or the Website folder Site when
    /// no address is given.
    /// </summary>
    public static string Source(string address){return address.Trim().Length==0?Site:Web(address);}
    public static byte[] Get(string source,string name)
    {
        // Task failures surface wrapped in AggregateException, which Message unwraps.
        if(!source.StartsWith("https://",StringComparison.Ordinal))return File.ReadAllBytes(Path.Combine(source,name));
        using(var web=new HttpClient())return web.GetByteArrayAsync(source+name).Result;
    }
    public static Release Check(string source){return new Release(Encoding.UTF8.GetString(Get(source,"release.xml")));}
    /// <summary>
    /// The version of the release.xml that the last install saved into the game folder, or null when
    /// nothing is installed there.
    /// </summary>
    public static Version Installed(string folder)
    {
        var text=Read(Path.Combine(folder,"release.xml"));return text.Length==0?null:new Release(text).Version;
    }
    public static void Install(Release release,string source,string folder,Action<string,double> report)
    {
        // The joined parts can be far larger than memory, so the archive is kept in a temp file in
        // the game folder, which is deleted when it closes.
        Directory.CreateDirectory(folder);
        using(var zip=new FileStream(Path.Combine(folder,"relay07.download"),FileMode.Create,FileAccess.ReadWrite,FileShare.None,4096,FileOptions.DeleteOnClose))
        {
            for(int i=0;i<release.Parts.Count;i++)
            {
                report("Downloading part "+(i+1)+" of "+release.Parts.Count+"…",(double)i/release.Parts.Count);
                var part=Get(source,release.Parts[i]);
                if(Hash(part)!=release.Parts[i])throw new InvalidDataException("A downloaded part is damaged. Try the update again.");
                zip.Write(part,0,part.Length);
            }
            report("Extracting…",1);zip.Position=0;
            using(var archive=new ZipArchive(zip,ZipArchiveMode.Read,true))
            foreach(var entry in archive.Entries)
            {
                // Folder entries carry no data; every file must be listed by the signed release.
                if(entry.FullName.EndsWith("/"))continue;
                if(!release.Files.ContainsKey(entry.FullName))throw new InvalidDataException("Release includes an unlisted file.");
                var path=Destination(folder,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(path));entry.ExtractToFile(path,true);
            }
        }
        foreach(var file in release.Files)
        {
            var path=Destination(folder,file.Key);
            if(!File.Exists(path)||new FileInfo(path).Length!=release.Lengths[file.Key]||HashFile(path)!=file.Value)throw new InvalidDataException("Installed file failed verification: "+file.Key);
        }
        // Saved last, so a failed install never reads as installed.
        Write(Path.Combine(folder,"release.xml"),release.Raw);
        report("Installed "+release.Title+" "+release.Version+".",1);
    }

    /// <summary>
    /// Root is the launcher's own folder, and Site is its Website subfolder. Local is where Log
    /// keeps its file.
    /// </summary>
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static readonly string Site = Path.Combine(Root, "Website");
}
