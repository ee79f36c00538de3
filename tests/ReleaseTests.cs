/*
 * Tests Release and Delta with a fresh 2048-bit RSA key and a temporary folder per test. Sign
 * builds documents in the payload/signature shape that Release.Signed reads, and Zip builds
 * archives in memory. Each test checks the accepted case first, then checks that tampered or
 * mismatched input throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class ReleaseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own key and its own
    /// folder, and Dispose removes both.
    /// </summary>
    readonly RSA key=new RSACryptoServiceProvider(2048);
    readonly string dir=Path.Combine(Path.GetTempPath(),"updater-tests-"+Guid.NewGuid().ToString("N"));
    readonly JavaScriptSerializer json=new JavaScriptSerializer();

    public ReleaseTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { key.Dispose(); Directory.Delete(dir,true); }

    /// <summary>
    /// ToXmlString(false) exports only the public parameters, which is the form Release.Signed
    /// loads with FromXmlString.
    /// </summary>
    string Public { get { return key.ToXmlString(false); } }

    /// <summary>
    /// Signs the exact UTF-8 bytes that become the payload. Passing a key other than the field
    /// gives a well-formed document whose signature check fails.
    /// </summary>
    string Sign(object body,RSA by) {
        byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(body));
        return json.Serialize(new{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(by.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))});
    }

    /// <summary>
    /// StreamWriter in Zip and File.WriteAllText both write UTF-8 without a BOM, so this hash
    /// matches files written with the same text.
    /// </summary>
    static string Sum(string text) { return Release.Sum(new MemoryStream(Encoding.UTF8.GetBytes(text))); }

    /// <summary>
    /// Entries come in name/content pairs. leaveOpen keeps the stream usable after the archive is
    /// disposed, so it can be hashed and read.
    /// </summary>
    static MemoryStream Zip(params string[] entries) {
        MemoryStream stream=new MemoryStream();
        using(ZipArchive zip=new ZipArchive(stream,ZipArchiveMode.Create,true))
            for(int i=0;i<entries.Length;i+=2)
                using(StreamWriter w=new StreamWriter(zip.CreateEntry(entries[i]).Open())) w.Write(entries[i+1]);
        stream.Position=0; return stream;
    }

    [Fact] public void VerifyTakesOnlyWhatTheKeySigned() {
        object body=new{version="9.12.3.0",size=10L,sha256="ab",files=new Dictionary<string,string>{{"a.dll","cd"}}};
        string signed=Sign(body,key);
        Manifest m=Release.Verify(signed,Public);
        Assert.Equal("9.12.3.0",m.version); Assert.Equal(10L,m.size); Assert.Equal("cd",m.files["a.dll"]);

        // Swaps in a different payload but keeps the old signature, so only the signature check
        // can reject it.
        Dictionary<string,string> changed=json.Deserialize<Dictionary<string,string>>(signed);
        changed["payload"]=Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(new{version="9.99.0.0",size=10L,sha256="ab"})));
        Assert.Throws<InvalidDataException>(()=>Release.Verify(json.Serialize(changed),Public));
        using(RSA other=new RSACryptoServiceProvider(2048))
            Assert.Throws<InvalidDataException>(()=>Release.Verify(Sign(body,other),Public));
    }

    [Fact] public void UnpackExtractsOnlyTheSignedPackage() {
        MemoryStream package=Zip("明图延包调查员端.exe","client","lib/a.dll","a");
        // Release.Sum reads the stream to its end, which is why the position is reset before
        // Unpack.
        Manifest m=new Manifest{version="9.12.3.0",size=package.Length,sha256=Release.Sum(package)};
        package.Position=0;
        Release.Unpack(package,m,dir);
        Assert.Equal("a",File.ReadAllText(Path.Combine(dir,"app","lib","a.dll")));

        m.sha256=Sum("another package"); package.Position=0;
        Assert.Throws<InvalidDataException>(()=>Release.Unpack(package,m,Path.Combine(dir,"other")));
        // The missing folder shows that the hash check runs before anything is extracted.
        Assert.False(Directory.Exists(Path.Combine(dir,"other")));
    }

    [Fact] public void DeltaBuildsTheReleaseFromTheRunningFiles() {
        string from=Path.Combine(dir,"from"), app=Path.Combine(dir,"work","app");
        Directory.CreateDirectory(from);
        File.WriteAllText(Path.Combine(from,"kept.dll"),"kept");
        File.WriteAllText(Path.Combine(from,"changed.dll"),"old");
        File.WriteAllText(Path.Combine(from,"dropped.dll"),"dropped");
        MemoryStream zip=Zip("changed.dll","new");
        // The manifest lists only kept.dll and changed.dll, so dropped.dll in the running folder
        // must not be carried over.
        Manifest m=Release.Verify(Sign(new{version="9.12.3.0",size=100L,sha256="",files=new Dictionary<string,string>{{"kept.dll",Sum("kept")},{"changed.dll",Sum("new")}}},key),Public);
        object body=new{from="9.12.2.0",to="9.12.3.0",size=zip.Length,sha256=Release.Sum(zip)};
        DeltaInfo d=Delta.Verify(Sign(body,key),m,"9.12.2.0",Public);
        zip.Position=0;
        Delta.Apply(zip,d,from,Path.Combine(dir,"work"));
        // Exactly two files result: changed.dll comes from the zip, kept.dll is copied from the
        // running folder, and dropped.dll is left out.
        Assert.Equal(new[]{"changed.dll","kept.dll"},Directory.GetFiles(app).Select(Path.GetFileName).OrderBy(n=>n,StringComparer.Ordinal));
        Assert.Equal("new",File.ReadAllText(Path.Combine(app,"changed.dll")));
        Assert.Equal("kept",File.ReadAllText(Path.Combine(app,"kept.dll")));

        Assert.Throws<InvalidDataException>(()=>Delta.Verify(Sign(body,key),m,"9.12.1.0",Public));
        // The zip is unchanged, so its hash still passes. A fresh folder keeps existing files from
        // stopping the copy, so only the result hash of kept.dll can fail.
        d.files["kept.dll"]=Sum("something else"); zip.Position=0;
        Assert.Throws<InvalidDataException>(()=>Delta.Apply(zip,d,from,Path.Combine(dir,"again")));
    }

    [Fact] public void GuardsRefuseWhatTheLauncherMustNotUse() {
        // "9.12.2" parses, but its Revision is -1, so it is rejected.
        Assert.Throws<InvalidDataException>(()=>Release.Number("9.12.2"));
        Assert.Equal(new Version(9,12,2,0),Release.Number("9.12.2.0"));

        MemoryStream copied=new MemoryStream();
        Release.Copy(new MemoryStream(new byte[10]),copied,10);
        Assert.Equal(10,copied.Length);
        // Exactly the limit passes: 10 of 10 bytes. The 11th byte goes over the limit and throws.
        Assert.Throws<InvalidDataException>(()=>Release.Copy(new MemoryStream(new byte[11]),new MemoryStream(),10));

        File.Copy(typeof(Release).Assembly.Location,Path.Combine(dir,"明图延包调查员端.exe"));
        // The copied test assembly does not carry the client's product name and version.
        Assert.Throws<InvalidDataException>(()=>Release.App(dir,"9.12.2.0"));
    }
}
