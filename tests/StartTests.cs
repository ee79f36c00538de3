/*
 * Runs the test assembly as Updater.exe in a separate mono process. XDG_DATA_HOME points at a
 * temporary data folder, so the process's local data, its error file and its pipe name all derive
 * from that folder. Each test prepares the folder or a pipe, starts the process and checks the
 * exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Starts Updater.exe under mono as a user would, with its profile in a temporary folder.
/// </summary>
public class StartTests : IDisposable
{
    readonly string dir=Path.Combine(Path.GetTempPath(),"updater-start-"+Guid.NewGuid().ToString("N"));
    readonly string data;

    public StartTests() { data=Path.Combine(dir,"data"); Directory.CreateDirectory(data); }
    public void Dispose() { Directory.Delete(dir,true); }

    /// <summary>
    /// Waits at most 60 seconds and asserts that the process exited, so a hang fails the test.
    /// </summary>
    int Start() {
        string exe=Path.Combine(dir,"Updater.exe");
        File.Copy(typeof(Release).Assembly.Location,exe);
        ProcessStartInfo info=new ProcessStartInfo("mono","\""+exe+"\""){UseShellExecute=false};
        info.EnvironmentVariables["XDG_DATA_HOME"]=data;
        using(Process p=Process.Start(info)) {
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }
    }

    [Fact] public void AnUnshippedClientIsRefused() {
        Directory.CreateDirectory(Path.Combine(dir,"app"));
        File.Copy(typeof(Release).Assembly.Location,Path.Combine(dir,"app","明图延包调查员端.exe"));
        // A client executable that is not the shipped one makes the process exit with 1 and write
        // its reason to last-error.txt.
        Assert.Equal(1,Start());
        Assert.Contains("首装业务程序与已交付版本不匹配",File.ReadAllText(Path.Combine(data,"FendanorYanbao","investigator-updates","last-error.txt")));
    }

    [Fact] public async Task ARunningClientIsActivated() {
        // Derives the pipe name the same way Client does: the lowercased, forward-slashed
        // NativeClient path is hashed, and the first 24 hex characters are kept.
        string token=Path.Combine(data,"FendanorYanbao","NativeClient").Replace('\\','/').ToLowerInvariant();
        string pipe;
        using(SHA256 sha=SHA256.Create()) pipe="FendanorYanbaoNative-"+Release.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Substring(0,24);
        using(NamedPipeServerStream server=new NamedPipeServerStream(pipe,PipeDirection.InOut)) {
            // Serves one connection in the background, answers with the expected reply line, and
            // returns the line it heard.
            Task<string> heard=Task.Run(delegate {
                server.WaitForConnection();
                string line=new StreamReader(server).ReadLine();
                byte[] reply=Encoding.ASCII.GetBytes("fendanor-native-v2:investigator\n");
                server.Write(reply,0,reply.Length); server.Flush();
                return line;
            });
            Assert.Equal(0,Start());
            Assert.Equal("activate:investigator",await heard);
        }
    }
}
