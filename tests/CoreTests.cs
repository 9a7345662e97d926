/*
 * The release rules under Mono, through Core. Each test signs a small release with the test private
 * key, the other half of src/public.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class CoreTests
{
    static string Listed(string name,string data){return "<file name=\""+name+"\" size=\""+data.Length+"\">"+Core.Hash(Encoding.UTF8.GetBytes(data))+"</file>";}
    static string Content(long size,IEnumerable<string> parts,string files)
    {
        return "<relay07 schema=\"1\" version=\"0.1.1\" size=\""+size+"\"><title>Relay 07</title><notes>First</notes><date>2026-12-24</date>"+string.Concat(parts.Select(p=>"<part>"+p+"</part>"))+files+"</relay07>";
    }
    static string Envelope(string content,bool changed=false)
    {
        // changed alters the content after it is signed, as a tampered release would be.
        using(var key=new RSACryptoServiceProvider())
        {
            key.ImportCspBlob(Convert.FromBase64String(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"private.txt"))));
            var signature=key.SignData(Encoding.UTF8.GetBytes(content),"SHA256");if(changed)content=content.Replace("0.1.1","9.1.1");
            return "<release><content>"+Convert.ToBase64String(Encoding.UTF8.GetBytes(content))+"</content><signature>"+Convert.ToBase64String(signature)+"</signature></release>";
        }
    }
    [Fact]
    public void ReleaseReadsADescriptionSignedWithThePublisherKey()
    {
        var release=new Core.Release(Envelope(Content(1,new[]{new string('a',64)},Listed(Core.Game,"g")+Listed(Core.Binary,"b"))));
        Assert.Equal(new Version(0,1,1),release.Version);Assert.Equal(2,release.Files.Count);
    }
    public static IEnumerable<object[]> Unverified()
    {
        var part=new string('a',64);var both=Listed(Core.Game,"g")+Listed(Core.Binary,"b");
        yield return new object[]{Content(1,new[]{part},both),true};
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
    [InlineData("Engine/../../x.dll")]
    [InlineData("Engine\\a.dll")]
    [InlineData("Engine/NUL.txt")]
    [InlineData("engine/a.dll")]
    public void CheckNameRefusesUnsafePaths(string name){Assert.Throws<InvalidDataException>(()=>Core.CheckName(name));}
    [Fact]
    public void NumberTakesThreePartsWithoutLeadingZeros()
    {
        Assert.Equal(new Version(0,1,1),Core.Number("0.1.1"));
        Assert.Throws<InvalidDataException>(()=>Core.Number("01.1.1"));Assert.Throws<InvalidDataException>(()=>Core.Number("1.2"));
    }
    [Fact]
    public void WebTakesAnHttpsFolderOnly()
    {
        Assert.Equal("https://example.com/relay/",Core.Web(" https://example.com/relay "));
        Assert.Throws<InvalidDataException>(()=>Core.Web("http://example.com/relay/"));Assert.Throws<InvalidDataException>(()=>Core.Web("https://example.com/relay/?v=1"));
    }
}
