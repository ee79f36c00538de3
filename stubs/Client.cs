// Stand-in for the investigator client, the separate program that the launcher starts from app/.
// It is not that client: while it runs it only serves the activation pipe that Launcher.Activate
// connects to and answers each activation line.
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

internal static class Client
{
    static void Main() {
        string token=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FendanorYanbao","NativeClient").Replace('\\','/').ToLowerInvariant();
        string pipe;
        using(SHA256 sha=SHA256.Create()) pipe="FendanorYanbaoNative-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-","").ToLowerInvariant().Substring(0,24);
        Console.WriteLine("等待激活："+pipe);
        while(true) {
            using(NamedPipeServerStream server=new NamedPipeServerStream(pipe,PipeDirection.InOut)) {
                server.WaitForConnection();
                if(new StreamReader(server).ReadLine()!="activate:investigator") continue;
                byte[] reply=Encoding.ASCII.GetBytes("fendanor-native-v2:investigator\n");
                server.Write(reply,0,reply.Length); server.Flush();
                Console.WriteLine("已激活");
            }
        }
    }
}
