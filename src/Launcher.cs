/*
 * Starts either the bundled application executable or a newer downloaded copy, watches the child
 * process, and fetches updates on a background thread. All launcher state is kept as small files
 * under a per-user local folder: "active", "previous", "candidate", "ready", "bad", "block",
 * "cycled", "trial" and "child", plus health, restart and permit marker files named with a
 * per-launch GUID. Run takes an exclusive lock file and defers to an existing instance through a
 * named pipe. It then identifies the bundled version by hashing its executable, settles any
 * interrupted trial, and loops: it launches the active version or a ready candidate as a trial,
 * then promotes or rejects that version based on the health file and the exit code. Download
 * verifies a signed manifest, tries a delta package and falls back to a full package, then stages
 * the result before moving it into a "v-<version>" folder and marking it ready.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Holds the update endpoints, the RSA public key in XML form that is handed to Release.Verify and
/// Delta.Verify, and the SHA-256 hex digests that ReadBundled matches against the bundled
/// executable.
/// </summary>
internal static class Trust
{
    internal const string Url = "https://updates.example/updates/investigator/stable/manifest.json";
    internal const string PackageBase = "https://packages.example/updates/investigator/stable/";
    internal const string Public = "<RSAKeyValue><Modulus>xwHN60mJomGojg0Lc9nIwzWgFLFauFKgz5r3Yq9XP0YMykmGdBwE3c56AQU53e2tmmPlJagiKop8RHy77kvWo92npbAIAbKQ6m+nCGshuS/XlUgIlJi9SPm8cqPEqW157a5v7FvGuZCA8OeMPXz1NW4vWcDKJGebZe219GvsExCJ6tsTbWbmBkB9Yxtq5pPN8A3fPxsKWRuKog6udLq0nsGztXlCDvVAResNvktqiyrGZd8R+/iN4r7j5nnZ+X7z6DZho4AZyD1zQfXR7lxWbm2GfgGmKtNRg6Dwa5fzxzMUV+7MmwXEyyohHwkhCY+BgUV3I6GvbM0gEuCPCF8bWOba64UYqVuVT8VyBUD4yOslpHC+dxe8g7xP1rdrZt7DU7u8xg5Ubk2oFFz71QhHRuZq0iONmlu3E9rZxDowVeWgRF8FpztI9/kFyEU5t/R8vVCktryeaBysRgt5zleyrFKe3K7anLrjA5aZPEyZtJY+Ik4LZsDEXP3Mc4xHTJad</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Each digest maps to exactly one version string in ReadBundled, so a new shipped build needs
    /// both a constant here and a branch there.
    /// </summary>
    internal const string Bundle95   = "801cd622353ee9180785eafdad46bf282508daa55ee9abb4eb1d47afdc5885df";
    internal const string Bundle97   = "948a6599ff5224a97aa5a181baf9754eca8efb3eef6847284eb486c79280953b";
    internal const string Bundle98   = "a8c3d7c5e523c6008d376c4a4adaf91ecf628ceb8f4dc2c8cf5205db8bac48f2";
    internal const string Bundle99   = "32717f1bad72bafa5143b76aca1abd50dceaf2064efc7574e73331f92ab6a39f";
    internal const string Bundle910  = "736c4e41a9a21ab9a89a6c079e9452fc4dfafec89b537fd8b19167d1cdd0b169";
    internal const string Bundle9101 = "56d75a10ac67509d702bcc47bd5e80192e33fe3f5712f6036aafc1260a8453b2";
    internal const string Bundle9102 = "8c73234680034b166519659f53c7fc426356139ce85c50e7929ef6374cb7f837";
    internal const string Bundle9103 = "02cc89eba391015c8ef6967a64f0c612dbfac01423f350db36c88f6bd868bbbf";
    internal const string Bundle911  = "3da7b61b64ff9119fafadaafd521f0f2094a9c59c6ee582d283df7d111a44c1f";
    internal const string Bundle9111 = "20e5c3bd0b4d1279a6eb859f58a40c25b2b70af92c281de319bb3c2fe1d07a8b";
    internal const string Bundle9112 = "113e47fb7f51b37d26b535580f63169f97e2dd9af39212ca7d2fd1e66eb18a97";
    internal const string Bundle9113 = "04b51e711d9527ce54c0fcfc20549af6e9afe8fff6929281c2b4f439d38e142f";
    internal const string Bundle9114 = "0865ee86b93ef82b433d95e023bcb68b905e48ba570d94da45bbcecd9d3c3ba0";
    internal const string Bundle9115 = "7dcde83bd1183d6d08d61758a56d398eccad07e15f46ecdc0d6d38a4ec87de63";
    internal const string Bundle9116 = "0af7169e6405b21dd6b8d8fac2441853891fc377cd38fc648b2b00dac356591d";
    internal const string Bundle9117 = "f2c82a39d5b3ac740a1226c7ba063f0b3a3cf294fbf87a1251bece156dd7b2a9";
    internal const string Bundle9118 = "a29154fd4786fc710f4e4067e9eda4bf132f05876ec9fedefef258aaa165c570";
    internal const string Bundle9119 = "95829bf933159cd2da8d40e6e5d8a28d79301c7d16449e5b1789bafa6229b1fd";
    internal const string Bundle91110 = "3b2b58bb106b474cc8844a004c80cce86b3ff504853a330f0a70bf88be4a66ad";
    internal const string Bundle91111 = "b6a8aa3603f84b60d17cd971377bc18a56a17ea8ff106b1aa2dca8495c519aee";
    internal const string Bundle91112 = "d47596c8adbf6698288924d309bf9f04040d9f24c7bf06c65e6035981be3f834";
    internal const string Bundle91113 = "d9ff7876aefc973e37e2046634b088fc727ed4b2c7237ba53029dd5bb46c4e8b";
    internal const string Bundle91114 = "bbb6f857e2480c6cc24b0bd756ba189f69dd3f1194e790f5455ef4888e2406be";
    internal const string Bundle9120 = "46603777216c8ad89ad34776e8c1a831eab0aae6b296f8a4c86bd38d05d82c20";
    internal const string Bundle9122 = "06b4b1f5691ef9924eb4288d67c17bc0cb07fd47fcf51ee89bbb600d8384f366";
}

internal static class Launcher
{
    /// <summary>
    /// The bundled copy is expected in the "app" subfolder of this directory.
    /// </summary>
    static readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static readonly string state = Path.Combine(local, "FendanorYanbao", "investigator-updates");
    const string scope = "stable";
    /// <summary>
    /// Bundled stays null until Run calls ReadBundled, so Active, AppDir and Recover must not run
    /// before that.
    /// </summary>
    static Version Bundled;

    /// <summary>
    /// Produces the hex SHA-256 of the UTF-8 text; Activate uses it to derive the pipe name.
    /// </summary>
    static string Hash(string text) {
        using (SHA256 sha = SHA256.Create()) {
            return Release.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    static string P(string name) { return Path.Combine(state, name); }
    /// <summary>
    /// Falls back only when the file is missing; other I/O errors propagate. Trim removes the
    /// newline that Set appends.
    /// </summary>
    static string Read(string name,string fallback) { try { return File.ReadAllText(P(name)).Trim(); } catch(FileNotFoundException){ return fallback; } }
    /// <summary>
    /// Writes to a uniquely named temporary file in the same folder and flushes it to disk before
    /// swapping it over the target, so an interrupted write leaves a stray temp file rather than a
    /// truncated state file.
    /// </summary>
    static void Set(string name,string value) {
        string t=P("write-"+Guid.NewGuid().ToString("N"));
        using (FileStream f=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
            byte[] b=Encoding.UTF8.GetBytes(value+"\n"); f.Write(b,0,b.Length); f.Flush(true);
        }
        if(File.Exists(P(name))) File.Replace(t,P(name),null); else File.Move(t,P(name));
    }
    /// <summary>
    /// Only the presence of the block file matters; its contents are never read.
    /// </summary>
    static bool Blocked() { try { File.GetAttributes(P("block")); return true; } catch(FileNotFoundException){ return false; } }
    static string AppDir(string version) {
        Version v=Release.Number(version);
        return v==Bundled?Path.Combine(root,"app"):Path.Combine(P("v-"+v),"app");
    }

    /// <summary>
    /// Hashes the bundled executable, maps the digest to a known version, and passes the folder and
    /// that version to Release.App before returning the parsed version.
    /// </summary>
    static Version ReadBundled(string folder) {
        string h;
        using (FileStream stream=File.OpenRead(Path.Combine(folder,"明图延包调查员端.exe")))
        using (SHA256 sha=SHA256.Create())
            h=Release.Hex(sha.ComputeHash(stream));
        string v = h == Trust.Bundle95 ? "9.5.0.0"
                 : h == Trust.Bundle97 ? "9.7.0.0"
                 : h == Trust.Bundle98 ? "9.8.0.0"
                 : h == Trust.Bundle99 ? "9.9.0.0"
                 : h == Trust.Bundle910 ? "9.10.0.0"
                 : h == Trust.Bundle9101 ? "9.10.1.0"
                 : h == Trust.Bundle9102 ? "9.10.2.0"
                 : h == Trust.Bundle9103 ? "9.10.3.0"
                 : h == Trust.Bundle911 ? "9.11.0.0"
                 : h == Trust.Bundle9111 ? "9.11.1.0"
                 : h == Trust.Bundle9112 ? "9.11.2.0"
                 : h == Trust.Bundle9113 ? "9.11.3.0"
                 : h == Trust.Bundle9114 ? "9.11.4.0"
                 : h == Trust.Bundle9115 ? "9.11.5.0"
                 : h == Trust.Bundle9116 ? "9.11.6.0"
                 : h == Trust.Bundle9117 ? "9.11.7.0"
                 : h == Trust.Bundle9118 ? "9.11.8.0"
                 : h == Trust.Bundle9119 ? "9.11.9.0"
                 : h == Trust.Bundle91110 ? "9.11.10.0"
                 : h == Trust.Bundle91111 ? "9.11.11.0"
                 : h == Trust.Bundle91112 ? "9.11.12.0"
                 : h == Trust.Bundle91113 ? "9.11.13.0"
                 : h == Trust.Bundle91114 ? "9.11.14.0"
                 : h == Trust.Bundle9120 ? "9.12.0.0"
                 : h == Trust.Bundle9122 ? "9.12.2.0"
                 : null;
        // An unknown digest throws here; the exception reaches Main, which records it and returns
        // 1.
        if (v == null) throw new InvalidDataException("首装业务程序与已交付版本不匹配");
        Release.App(folder,v); return Release.Number(v);
    }

    /// <summary>
    /// Records only the exception type name and message. IOException is swallowed so that a logging
    /// failure does not replace the original error.
    /// </summary>
    static void Note(Exception e) { try { Set("last-error.txt",e.GetType().Name+" "+e.Message); } catch(IOException){} }

    /// <summary>
    /// Redirects are refused. The method returns false only for a 204 from the manifest URL; any
    /// other outcome goes through Release.Require and a length-capped Release.Copy. ContentLength
    /// is -1 when the server sends no length, so that check passes and the cap then rests on
    /// Release.Copy.
    /// </summary>
    static bool Fetch(string url, Stream dest, long limit) {
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(url);
        r.AllowAutoRedirect=false; r.Timeout=12000; r.ReadWriteTimeout=20000;
        using(HttpWebResponse p=(HttpWebResponse)r.GetResponse()) {
            // A 204 from the manifest URL means no release is published, which is not treated as
            // an error.
            if(url==Trust.Url && p.StatusCode==HttpStatusCode.NoContent) return false;
            Release.Require(p.StatusCode==HttpStatusCode.OK && p.ContentLength<=limit,"更新下载不可用");
            using(Stream src=p.GetResponseStream()) Release.Copy(src,dest,limit);
        }
        return true;
    }

    static bool TryDelta(string running, Manifest m, string stage) {
        string name="investigator-"+Release.Number(running)+"-to-"+Release.Number(m.version)+".delta";
        string work=P("stage-"+Guid.NewGuid().ToString("N"));
        try {
            DeltaInfo d;
            using(MemoryStream manifest=new MemoryStream()) {
                // Fetch returns false only for the manifest URL, so a missing delta here surfaces
                // as an exception that the catch below turns into false.
                if(!Fetch(Trust.PackageBase+name+".json",manifest,32768)) return false;
                d=Delta.Verify(Encoding.UTF8.GetString(manifest.ToArray()),m,running,Trust.Public);
            }
            Directory.CreateDirectory(work);
            using(FileStream archive=new FileStream(Path.Combine(work,"delta.zip"),FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)) {
                // The descriptor's size caps the archive download.
                Fetch(Trust.PackageBase+name+".zip",archive,d.size);
                // The archive must be rewound because Delta.Apply reads it from the start.
                archive.Position=0;
                Delta.Apply(archive,d,AppDir(running),work);
            }
            Directory.Move(Path.Combine(work,"app"),Path.Combine(stage,"app"));
            return true;
        } catch(Exception) {
            return false;
        } finally {
            // Cleanup errors are ignored so that they cannot turn a successful delta into a
            // fallback.
            if(Directory.Exists(work)) {
                try { RemoveTree(work); }
                catch(IOException) {}
                catch(UnauthorizedAccessException) {}
            }
        }
    }

    /// <summary>
    /// Runs on the background thread and never throws; every failure is recorded through Note.
    /// </summary>
    static void Download(string running) {
        try {
            string manifest;
            using(MemoryStream body=new MemoryStream()) {
                if(!Fetch(Trust.Url,body,32768)) return;
                manifest=Encoding.UTF8.GetString(body.ToArray());
            }
            Manifest m=Release.Verify(manifest,Trust.Public);
            Version v=Release.Number(m.version);
            if(v<=Release.Number(running) || v<=Release.Number(Read("bad","0.0.0.0")) || (File.Exists(P("ready")) && v<=Release.Number(Read("candidate","0.0.0.0")))) return;
            string stage=P("stage-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                // Full-package path: the manifest size caps the download, and the zip is deleted
                // after unpacking so the stage holds only extracted files.
                if(!TryDelta(running,m,stage)) {
                    string archive=Path.Combine(stage,"package.zip");
                    using(FileStream stream=new FileStream(archive,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)) {
                        Fetch(Trust.PackageBase+"investigator-"+v+".zip",stream,m.size);
                        stream.Position=0;
                        Release.Unpack(stream,m,stage);
                    }
                    File.Delete(archive);
                }
                string holding=P("v-"+m.version);
                // A leftover folder for the same version is replaced, because Directory.Move needs
                // a free destination.
                if(Directory.Exists(holding)) RemoveTree(holding);
                Directory.Move(stage,holding);
                // The candidate is written before ready, so anything that sees ready also reads
                // the new candidate.
                Set("candidate",m.version); Set("ready","1");
            } finally {
                // After a successful move the stage path no longer exists, so this only removes
                // failed stages.
                if(Directory.Exists(stage)) RemoveTree(stage);
            }
        } catch(Exception e) { Note(e); }
    }

    /// <summary>
    /// Reparse points such as junctions are deleted as links without descending into them, so the
    /// files they point to are left untouched.
    /// </summary>
    static void RemoveTree(string path) {
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)==0) {
            foreach(string file in Directory.GetFiles(path)) File.Delete(file);
            foreach(string child in Directory.GetDirectories(path)) RemoveTree(child);
        }
        Directory.Delete(path);
    }

    /// <summary>
    /// The pipe name takes the first 24 hex characters of the hash of a lowercase, forward-slash
    /// per-user path, so each user gets a separate pipe. A failed connect returns false, meaning no
    /// other instance is listening. Any reply other than the exact expected line shows a message
    /// box and throws.
    /// </summary>
    static bool Activate(int timeout) {
        string token=Path.Combine(local,"FendanorYanbao","NativeClient").Replace('\\','/').ToLowerInvariant();
        string pipe="FendanorYanbaoNative-"+Hash(token).Substring(0,24);
        using(NamedPipeClientStream p=new NamedPipeClientStream(".",pipe,PipeDirection.InOut,PipeOptions.Asynchronous)) {
            try { p.Connect(timeout); }
            catch(TimeoutException) { return false; }
            catch(IOException) { return false; }
            byte[] command=Encoding.ASCII.GetBytes("activate:investigator\n");
            p.Write(command,0,command.Length); p.Flush();
            byte[] reply=new byte[64]; int n=0; Stopwatch watch=Stopwatch.StartNew();
            while(n<reply.Length) {
                IAsyncResult pending=p.BeginRead(reply,n,reply.Length-n,null,null);
                using(WaitHandle ready=pending.AsyncWaitHandle) {
                    // The wait budget shrinks as time passes, so all reads together take at most
                    // about 2500 ms; Math.Max keeps the timeout from going negative.
                    if(!ready.WaitOne(Math.Max(0,2500-(int)watch.ElapsedMilliseconds))) break;
                    int read=p.EndRead(pending);
                    if(read==0) break;
                    n+=read;
                    // A reply ends at its first newline, at end of stream, or when the 64-byte
                    // buffer is full.
                    if(reply[n-1]=='\n') break;
                }
            }
            if(Encoding.ASCII.GetString(reply,0,n)!="fendanor-native-v2:investigator\n") { MessageBox.Show("本机已运行另一端或旧版客户端，请先在原窗口保存并退出程序，再打开此端。","延包调查员端"); throw new InvalidOperationException("本机已运行另一端或旧版客户端，请先在原窗口保存并退出程序，再打开此端。"); }
            return true;
        }
    }

    static string Active() {
        Version v=Release.Number(Read("active",Bundled.ToString()));
        return (v>Bundled?v:Bundled).ToString();
    }

    /// <summary>
    /// "bad" only ever rises to the highest rejected version, and everything at or below it is
    /// refused by Download and by the trial check.
    /// </summary>
    static void Reject(string version) { if(Release.Number(version)>Release.Number(Read("bad","0.0.0.0"))) Set("bad",version); }

    /// <summary>
    /// Checks the "pid|startTicks|version" record written by Run against the live process. It
    /// compares the name, UTC start ticks, main module file name, product name and file version, so
    /// a reused PID does not count. Any mismatch or listed exception gives false.
    /// </summary>
    static bool ChildAlive() {
        try {
            string[] record=Read("child","").Split('|');
            int pid; long start;
            if(record.Length!=3 || !int.TryParse(record[0],out pid) || pid<=0 || !long.TryParse(record[1],out start) || start<=0) return false;
            using(Process p=Process.GetProcessById(pid)) {
                if(!string.Equals(p.ProcessName,Path.GetFileNameWithoutExtension("明图延包调查员端.exe"),StringComparison.OrdinalIgnoreCase) || p.StartTime.ToUniversalTime().Ticks!=start) return false;
                ProcessModule module=p.MainModule;
                return module!=null
                    && string.Equals(Path.GetFileName(module.FileName),"明图延包调查员端.exe",StringComparison.OrdinalIgnoreCase)
                    && module.FileVersionInfo.ProductName=="明图延包调查员端"
                    && module.FileVersionInfo.FileVersion==record[2];
            }
        } catch(ArgumentException){ return false; } catch(InvalidOperationException){ return false; } catch(System.ComponentModel.Win32Exception){ return false; } catch(IOException){ return false; } catch(UnauthorizedAccessException){ return false; }
    }

    static void Promote(string old,string next) {
        // "previous" changes only when the version actually changes, so promoting the same version
        // twice keeps the earlier fallback.
        if(old!=next) Set("previous",old);
        Set("active",next);
    }

    /// <summary>
    /// Keeps the version folders for active, previous and a ready candidate. It deletes other "v-*"
    /// folders only when the name round-trips through Version.ToString, and it deletes every
    /// "stage-*" folder; Run calls it before the downloader thread starts.
    /// </summary>
    static void Clean() {
        string active=Active();
        string previous=Read("previous","");
        string candidate=File.Exists(P("ready"))?Read("candidate",""):"";
        foreach(string directory in Directory.GetDirectories(state,"v-*")) {
            string version=Path.GetFileName(directory).Substring(2);
            Version parsed;
            if(Version.TryParse(version,out parsed) && parsed.ToString()==version && version!=active && version!=previous && version!=candidate) RemoveTree(directory);
        }
        foreach(string directory in Directory.GetDirectories(state,"stage-*")) RemoveTree(directory);
    }

    /// <summary>
    /// A leftover "trial" record means an earlier launcher stopped during a trial. If that trial's
    /// permit file exists, the trial had proved healthy and is promoted; otherwise it is rejected
    /// and "active" falls back to "previous" or to Bundled.
    /// </summary>
    static void Recover() {
        string trial=Read("trial","");
        if(trial.Length==0) return;
        string[] parts=trial.Split('|');
        // Guid.ParseExact throws on a malformed id, and that exception reaches Main.
        Release.Require(parts.Length==2 && Guid.ParseExact(parts[1],"N")!=Guid.Empty,"试运行记录无效");
        // The result is discarded; the call only confirms that the version text parses.
        Release.Number(parts[0]);
        if(File.Exists(P("permit-"+parts[1])))
            Promote(Active(),parts[0]);
        else {
            Reject(parts[0]);
            if(Active()==parts[0]) Set("active",Read("previous",Bundled.ToString()));
        }
        if(Read("candidate","")==parts[0]) File.Delete(P("ready"));
        File.Delete(P("trial")); File.Delete(P("health-"+parts[1]));
    }

    static int Run() {
        Directory.CreateDirectory(state);
        FileStream owner;
        // The lock stays open for the whole supervision loop. If another launcher holds it, this
        // one only asks that instance to activate and then exits with 0.
        try { owner=new FileStream(P("running.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        catch(IOException) { Activate(6000); return 0; }
        using(owner) {
            // A child left by an earlier launcher is still alive, so this launcher signals it
            // instead of starting a second copy. Activate(100) is a quick probe for any other
            // listener.
            if(ChildAlive()) { Activate(5000); return 0; }
            if(Activate(100)) return 0;
            Bundled=ReadBundled(Path.Combine(root,"app"));
            Recover();
            // A ready candidate that is not newer than the active version is dropped.
            if(File.Exists(P("ready")) && Release.Number(Read("candidate","0.0.0.0"))<=Release.Number(Active())) File.Delete(P("ready"));
            try { Clean(); }
            catch(IOException e) { Note(e); }
            Thread downloader=null;
            while(true) {
                string current=Active();
                string selected=current;
                string candidate=File.Exists(P("ready"))?Read("candidate",""):"";
                bool trial=!Blocked() && File.Exists(P("cycled")) && candidate.Length!=0 && Release.Number(candidate)>Release.Number(selected) && Release.Number(candidate)>Release.Number(Read("bad","0.0.0.0"));
                if(trial) selected=candidate;
                // The id ties this launch's health, restart and permit files together; the child
                // receives their paths through environment variables.
                string id=Guid.NewGuid().ToString("N");
                string health=P("health-"+id), restart=P("restart-"+id), permit=P("permit-"+id);
                if(trial) {
                    // The trial record is written before ready is removed, so a crash still leaves
                    // Recover something to act on.
                    Set("trial",selected+"|"+id);
                    File.Delete(P("ready"));
                }
                bool proven=false; int code=1;
                try {
                    string appFolder=AppDir(selected);
                    try { Release.App(appFolder,selected); }
                    catch(Exception) {
                        if(trial || selected==Bundled.ToString()) throw;
                        string fallback=Read("previous",Bundled.ToString());
                        if(Release.Number(fallback)<Bundled || Release.Number(fallback)>=Release.Number(selected)) fallback=Bundled.ToString();
                        try { Release.App(AppDir(fallback),fallback); }
                        catch(Exception) { fallback=Bundled.ToString(); }
                        Reject(selected); Set("active",fallback); Set("block","1");
                        continue;
                    }
                    ProcessStartInfo info=new ProcessStartInfo(Path.Combine(appFolder,"明图延包调查员端.exe")){WorkingDirectory=appFolder,UseShellExecute=false};
                    info.EnvironmentVariables["FENDANOR_UPDATE_READY"]=P("ready");
                    info.EnvironmentVariables["FENDANOR_UPDATE_HEALTH"]=health;
                    info.EnvironmentVariables["FENDANOR_UPDATE_RESTART"]=restart;
                    info.EnvironmentVariables["FENDANOR_UPDATE_BLOCK"]=P("block");
                    // Dropping any inherited permit path ensures only a trial child receives one.
                    info.EnvironmentVariables.Remove("FENDANOR_UPDATE_TRIAL_PERMIT");
                    if(trial) info.EnvironmentVariables["FENDANOR_UPDATE_TRIAL_PERMIT"]=permit;
                    // The block marker is set before every launch and this code never deletes it;
                    // the child gets its path in FENDANOR_UPDATE_BLOCK. While the marker exists,
                    // no trial starts and "cycled" is not set.
                    Set("block","1");
                    using(Process p=Process.Start(info)) {
                        try {
                            if(!p.HasExited) {
                                // Saves the record ChildAlive checks. If the child exits before
                                // StartTime can be read, the InvalidOperationException is ignored.
                                try { Set("child",p.Id+"|"+p.StartTime.ToUniversalTime().Ticks+"|"+selected); }
                                catch(InvalidOperationException) { if(!p.HasExited) throw; }
                                catch(IOException) {}
                                catch(UnauthorizedAccessException) {}
                            }
                            // At most one download thread runs at a time. It is a background
                            // thread so it cannot keep the launcher alive.
                            if(downloader==null || !downloader.IsAlive) {
                                downloader=new Thread(delegate(){Download(selected);});
                                downloader.IsBackground=true; downloader.Start();
                            }
                            Stopwatch watch=Stopwatch.StartNew();
                            while(true) {
                                if(!proven && File.Exists(health)) {
                                    // The permit file is written right after promotion, so Recover
                                    // treats the trial as good even if the launcher dies before
                                    // cleanup.
                                    if(trial) { Promote(current,selected); Set("permit-"+id,"1"); }
                                    proven=true;
                                    if(trial) File.Delete(P("trial"));
                                }
                                // A trial that has not produced its health file within 90 seconds
                                // is killed and counted as failed.
                                if(trial && !proven && watch.ElapsedMilliseconds>=90000 && !p.HasExited) {
                                    p.Kill(); Note(new TimeoutException("试运行未在限时内就绪，恢复上次可用版本"));
                                }
                                if(p.WaitForExit(150)) break;
                            }
                        } finally {
                            // A trial child without a permit is killed when leaving early, for
                            // example on an exception.
                            if(trial && !File.Exists(permit) && !p.HasExited) p.Kill();
                            p.WaitForExit();
                        }
                        code=p.ExitCode;
                    }
                    // A non-trial child may create its health file just before exiting, so the
                    // check is repeated once after exit.
                    if(!trial && !proven && File.Exists(health)) proven=true;
                } catch(Exception e) {
                    Note(e);
                    // Exceptions in non-trial runs go to Main. In a trial, code stays 1 and the
                    // rejection below handles it.
                    if(!trial) throw;
                }
                if(code!=0) Set("block","1");
                if(proven && code==0 && !Blocked()) Set("cycled","1");
                // A restart is done only after a proven, clean run with no block marker, where the
                // child created its restart file and an update is ready.
                bool restarted=proven && code==0 && !Blocked() && File.Exists(restart) && File.Exists(P("ready"));
                File.Delete(restart);
                // A failed trial is rejected, blocked and cleaned up, then the loop relaunches the
                // current version.
                if(trial && !proven) {
                    if(Active()==selected) Set("active",current);
                    Reject(selected); File.Delete(P("trial")); Set("block","1"); File.Delete(health);
                    continue;
                }
                if(trial) File.Delete(P("trial"));
                if(File.Exists(permit)) File.Delete(permit);
                File.Delete(health);
                // Without a restart, the child's exit code becomes the launcher's exit code.
                if(!restarted) return code;
            }
        }
    }

    /// <summary>
    /// TLS 1.2 is set before any download. Any exception is recorded through Note and turned into
    /// exit code 1.
    /// </summary>
    [STAThread] static int Main() {
        try {
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            return Run();
        } catch(Exception e) { Note(e); return 1; }
    }
}
