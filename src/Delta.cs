using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

/// <summary>
/// The signed body of a .delta.json; files is not signed here but carried on from the manifest.
/// </summary>
internal sealed class DeltaInfo
{
    public string from;
    public string to;
    public long size;
    public string sha256;
    public Dictionary<string,string> files;
}

internal static class Delta
{
    internal static DeltaInfo Verify(string text,Manifest m,string running,string publicKey) {
        DeltaInfo d=Release.Signed<DeltaInfo>(text,publicKey);
        Release.Require(d.from==running && d.to==m.version,"增量更新版本不符");
        d.files=m.files; return d;
    }

    /// <summary>
    /// Builds work/app with exactly the release's files: each from the delta zip where it holds
    /// that entry, else from the running version's folder. Every result must match its hash.
    /// </summary>
    internal static void Apply(Stream archive,DeltaInfo d,string from,string work) {
        Release.Require(Release.Sum(archive)==d.sha256,"增量更新包校验失败");
        archive.Position=0;
        using(ZipArchive zip=new ZipArchive(archive,ZipArchiveMode.Read,true)) {
            foreach(KeyValuePair<string,string> file in d.files) {
                string target=Path.Combine(work,"app",file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                ZipArchiveEntry entry=zip.GetEntry(file.Key);
                if(entry!=null) entry.ExtractToFile(target); else File.Copy(Path.Combine(from,file.Key),target);
                using(FileStream result=File.OpenRead(target)) Release.Require(Release.Sum(result)==file.Value,"增量更新结果校验失败："+file.Key);
            }
        }
    }
}
