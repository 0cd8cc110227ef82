using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PermReport.Tests
{
    /// <summary>
    /// The stand-in server on a free port, serving one site file, and a copy of PermReport.exe whose
    /// config points the Office 365 sign-in at it. PermReport.exe runs as a child process, with its own
    /// HOME so that its licence registry starts empty.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "permreport-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _server;

        public StandIn(string siteXml = null)
        {
            Directory.CreateDirectory(Dir);
            foreach (var f in new[] { "PermReport.exe", "Microsoft.SharePoint.Client.dll", "Microsoft.IdentityModel.dll" })
                File.Copy(Path.Combine(Bin, f), Path.Combine(Dir, f));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(Dir, "PermReport.exe.config"), File.ReadAllText(Path.Combine(Bin, "PermReport.exe.config"))
                .Replace("https://login.microsoftonline.com/extSTS.srf", Url("/extSTS.srf")));
            string site = Path.Combine(Dir, "site.xml");
            File.WriteAllText(site, siteXml ?? Sample);
            _server = Start(Path.Combine(Bin, "SharePointServer.exe"), Port + " \"" + site + "\"");
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("The stand-in server did not start.");
        }

        public static string Sample { get { return File.ReadAllText(Path.Combine(Bin, "site.xml")); } }

        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        public string PathOf(string file) { return Path.Combine(Dir, file); }

        /// <summary>Runs PermReport.exe with the given switches; returns its exit code and output.</summary>
        public Tuple<int, string> Run(params string[] args)
        {
            using (var p = Start(Path.Combine(Dir, "PermReport.exe"), string.Join(" ", args.Select(a => "\"" + a + "\""))))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, output);
            }
        }

        /// <summary>The rows of a CSV that PermReport.exe wrote, header first, each line as it stands.</summary>
        public string[] Lines(string file)
        {
            return File.ReadAllLines(PathOf(file));
        }

        private Process Start(string exe, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            info.EnvironmentVariables["HOME"] = Dir;
            return Process.Start(info);
        }

        public void Dispose()
        {
            try { _server.Kill(); } catch (InvalidOperationException) { }
            _server.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
