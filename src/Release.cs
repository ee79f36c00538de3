using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// The signed body of the update manifest. files maps each path inside app to the hex SHA-256 of
/// that file, for the whole release.
/// </summary>
internal sealed class Manifest
{
    public string version;
    public long size;
    public string sha256;
    public Dictionary<string,string> files;
}

internal static class Release
{
    internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }

    internal static string Sum(Stream stream) { using(SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(stream)); }

    /// <summary>
    /// Only a four-part version that round-trips through ToString passes, so v-&lt;version&gt;
    /// folder names written from the manifest and read through AppDir agree.
    /// </summary>
    internal static Version Number(string text) {
        Version v;
        Require(Version.TryParse(text,out v) && v.Revision>=0 && v.ToString()==text,"版本号无效");
        return v;
    }

    internal static void Require(bool ok,string message) { if(!ok) throw new InvalidDataException(message); }

    /// <summary>
    /// Throws once more than limit bytes arrive, whatever the header said.
    /// </summary>
    internal static void Copy(Stream src,Stream dest,long limit) {
        byte[] buffer=new byte[81920]; long total=0; int n;
        while((n=src.Read(buffer,0,buffer.Length))>0) {
            total+=n; Require(total<=limit,"更新下载超出限定大小");
            dest.Write(buffer,0,n);
        }
    }

    /// <summary>
    /// The client executable must carry the product name ChildAlive reads and the given file
    /// version.
    /// </summary>
    internal static void App(string folder,string version) {
        FileVersionInfo info=FileVersionInfo.GetVersionInfo(Path.Combine(folder,"明图延包调查员端.exe"));
        Require(info.ProductName=="明图延包调查员端" && info.FileVersion==version,"业务程序版本与记录不符");
    }

    /// <summary>
    /// The document is {"payload": base64 of the UTF-8 JSON body, "signature": base64 RSA PKCS#1
    /// v1.5 SHA-256 signature of those payload bytes}. The body is read only after the check.
    /// </summary>
    internal static T Signed<T>(string text,string publicKey) {
        JavaScriptSerializer json=new JavaScriptSerializer();
        Dictionary<string,string> doc=json.Deserialize<Dictionary<string,string>>(text);
        byte[] payload=Convert.FromBase64String(doc["payload"]);
        using(RSA rsa=RSA.Create()) {
            rsa.FromXmlString(publicKey);
            Require(rsa.VerifyData(payload,Convert.FromBase64String(doc["signature"]),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1),"更新签名无效");
        }
        return json.Deserialize<T>(Encoding.UTF8.GetString(payload));
    }

    internal static Manifest Verify(string text,string publicKey) { return Signed<Manifest>(text,publicKey); }

    internal static void Unpack(Stream package,Manifest m,string stage) {
        Require(Sum(package)==m.sha256,"更新包校验失败");
        package.Position=0;
        using(ZipArchive zip=new ZipArchive(package,ZipArchiveMode.Read,true)) zip.ExtractToDirectory(Path.Combine(stage,"app"));
    }
}
