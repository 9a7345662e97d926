/*
 * The launcher's jobs and release rules under Mono, through Core as Launcher calls it. The tests
 * sign a small release with the test private key, the other half of src/public.txt, and place it
 * in a temporary release folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class CoreTests : IDisposable
{
    /// <summary>
    /// Each test object gets its own temporary folder, so the website and game folders of one test
    /// never meet another's.
    /// </summary>
    readonly string dir=Path.Combine(Path.GetTempPath(),"relay07-"+Guid.NewGuid().ToString("N"));
    string Site{get{return Path.Combine(dir,"Website");}}
    string Folder{get{return Path.Combine(dir,"Game");}}
    /// <summary>
    /// The folder may not exist when a test never published anything; when it does, the whole tree
    /// is removed.
    /// </summary>
    public void Dispose(){if(Directory.Exists(dir))Directory.Delete(dir,true);}

    /// <summary>
    /// The size attribute is the character count of data, which equals its UTF-8 byte length for
    /// the ASCII names used here, while the hash is taken over those UTF-8 bytes.
    /// </summary>
    static string Listed(string name,string data){return "<file name=\""+name+"\" size=\""+data.Length+"\">"+Core.Hash(Encoding.UTF8.GetBytes(data))+"</file>";}
    static string Content(long size,IEnumerable<string> parts,string files)
    {
        // The size argument becomes the release's total size, and each string in parts becomes one
        // part element.
        return "<relay07 schema=\"1\" version=\"0.1.1\" size=\""+size+"\"><title>Relay 07</title><notes>First</notes><date>2026-12-24</date>"+string.Concat(parts.Select(p=>"<part>"+p+"</part>"))+files+"</relay07>";
    }
    static string Envelope(string content,bool changed=false)
    {
        // changed alters the content after it is signed, as a tampered release would be.
        using(var key=new RSACryptoServiceProvider())
        {
            // The private key is a Base64 CSP blob in private.txt, read from the test assembly's
            // own folder.
            key.ImportCspBlob(Convert.FromBase64String(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"private.txt"))));
            // The signature covers the content as it was before the replace, so with changed the
            // signed bytes and the delivered bytes no longer match.
            var signature=key.SignData(Encoding.UTF8.GetBytes(content),"SHA256");if(changed)content=content.Replace("0.1.1","9.1.1");
            return "<release><content>"+Convert.ToBase64String(Encoding.UTF8.GetBytes(content))+"</content><signature>"+Convert.ToBase64String(signature)+"</signature></release>";
        }
    }
    /// <summary>
    /// Writes a one-part release whose zip holds each entry with its own name as text; listed
    /// replaces the file elements that would list them truly. Returns the part's hash.
    /// </summary>
    string Publish(string[] entries,string listed=null)
    {
        byte[] zip;
        using(var memory=new MemoryStream())
        {
            // The archive must be disposed before ToArray, because the zip's central directory is
            // written on dispose; MemoryStream.ToArray still returns the bytes after the archive
            // has closed the stream.
            using(var archive=new ZipArchive(memory,ZipArchiveMode.Create))
            foreach(var name in entries)using(var writer=new StreamWriter(archive.CreateEntry(name).Open()))writer.Write(name);
            zip=memory.ToArray();
        }
        // The part is saved under its own hash as the file name, beside release.xml.
        var hash=Core.Hash(zip);Directory.CreateDirectory(Site);File.WriteAllBytes(Path.Combine(Site,hash),zip);
        // Without listed, each entry is listed with its own name as content, which is exactly what
        // the zip holds, so the release is true.
        Core.Write(Path.Combine(Site,"release.xml"),Envelope(Content(zip.Length,new[]{hash},listed??string.Concat(entries.Select(n=>Listed(n,n))))));
        return hash;
    }
    /// <summary>
    /// The two names from Core plus one file in a subfolder, so installing has to create a
    /// directory.
    /// </summary>
    static readonly string[] Game={Core.Game,Core.Binary,"Engine/a.dll"};

    [Fact]
    public void CheckAndInstallPutTheReleaseInTheGameFolder()
    {
        Publish(Game);var release=Core.Check(Site);
        Assert.Equal(new Version(0,1,1),release.Version);Assert.Null(Core.Installed(Folder));
        // The reporter records only the messages; the last one must announce the finished install.
        var steps=new List<string>();Core.Install(release,Site,Folder,(message,share)=>steps.Add(message));
        Assert.Equal("Engine/a.dll",File.ReadAllText(Path.Combine(Folder,"Engine","a.dll")));
        Assert.Equal(new Version(0,1,1),Core.Installed(Folder));Assert.Equal("Installed Relay 07 0.1.1.",steps.Last());
    }
    public static IEnumerable<object[]> Unverified()
    {
        // These releases must fail while the envelope is read, so the part named here is never
        // fetched.
        var part=new string('a',64);var both=Listed(Core.Game,"g")+Listed(Core.Binary,"b");
        yield return new object[]{Content(1,new[]{part},both),true};
        // A size one past Core.Block with only one part.
        yield return new object[]{Content(Core.Block+1L,new[]{part},both),false};
        yield return new object[]{Content(1,new[]{part},Listed(Core.Game,"g")),false};
        yield return new object[]{Content(1,new[]{part},both+Listed("Other/x.txt","x")),false};
    }
    [Theory,MemberData(nameof(Unverified))]
    public void ReleaseRefusesChangedSignaturePartCountMissingBinaryAndOutsideFile(string content,bool changed)
    {
        var e=Assert.Throws<InvalidDataException>(()=>new Core.Release(Envelope(content,changed)));
        Assert.StartsWith("This update could not be verified.",e.Message);
    }
    [Theory]
    [InlineData("damaged","A downloaded part is damaged. Try the update again.")]
    [InlineData("unlisted","Release includes an unlisted file.")]
    [InlineData("differs","Installed file failed verification: Engine/a.dll")]
    public void InstallRefusesWhatDiffersFromTheReleaseAndLeavesNothingInstalled(string fault,string message)
    {
        // The differing file has the listed size but other bytes, so only its hash tells.
        var listed=fault=="differs"?Listed(Core.Game,Core.Game)+Listed(Core.Binary,Core.Binary)+Listed("Engine/a.dll","Engine/b.dll"):null;
        // For unlisted, the zip gains Engine/b.dll while the listing covers only Game; for
        // differs, the zip is true but the listing claims other content of the same length.
        var hash=Publish(fault=="unlisted"?Game.Concat(new[]{"Engine/b.dll"}).ToArray():Game,fault=="unlisted"?string.Concat(Game.Select(n=>Listed(n,n))):listed);
        // Overwriting the part leaves its bytes no longer matching the hash in its file name.
        if(fault=="damaged")File.WriteAllText(Path.Combine(Site,hash),"damaged");
        var e=Assert.Throws<InvalidDataException>(()=>Core.Install(Core.Check(Site),Site,Folder,delegate{}));
        // After a refused install, Core.Installed still finds no version in the game folder.
        Assert.Equal(message,e.Message);Assert.Null(Core.Installed(Folder));
    }
    [Theory]
    [InlineData("Engine/../../x.dll")]
    [InlineData("Engine\\a.dll")]
    [InlineData("Engine/NUL.txt")]
    [InlineData("engine/a.dll")]
    public void CheckNameRefusesUnsafePaths(string name){Assert.Throws<InvalidDataException>(()=>Core.CheckName(name));}
    [Fact]
    public void NumberTakesThreePartsWithoutLeadingZeros()
    {
        Assert.Equal(new Version(0,1,1),Core.Number("0.1.1"));
        Assert.Throws<InvalidDataException>(()=>Core.Number("01.1.1"));
    }
    [Fact]
    public void SourceIsTheReleaseFolderOrAnHttpsFolder()
    {
        // A blank address falls back to Core.Site, and an HTTPS address is trimmed and given a
        // trailing slash.
        Assert.Equal(Core.Site,Core.Source(" "));Assert.Equal("https://example.com/relay/",Core.Source(" https://example.com/relay "));
        // Plain http and an address with a query string are both refused.
        Assert.Throws<InvalidDataException>(()=>Core.Web("http://example.com/relay/"));Assert.Throws<InvalidDataException>(()=>Core.Web("https://example.com/relay/?v=1"));
    }
    [Fact]
    public void MessageUnwrapsNetworkFailuresAndTimeouts()
    {
        // Both failures arrive wrapped in an AggregateException, as they would from a task, and
        // each inner exception picks the message.
        Assert.Equal("Cannot reach the update site. Check your connection and the HTTPS address.",Core.Message(new AggregateException(new HttpRequestException())));
        Assert.Equal("The update site took too long to respond.",Core.Message(new AggregateException(new TaskCanceledException())));
    }
}
