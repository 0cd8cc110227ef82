using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static PermReport.Program;
using AuthType = PermReportUI.LoginInfoForm.AuthType;

namespace PermReportUI.Tests
{
    /// <summary>
    /// The stand-in server on a free port with the sample site and two more accounts whose password has
    /// quotes, a space and a trailing backslash. PermReport.exe beside the tests signs in to Office 365 there.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Password = "Pa\\\"ss word\"\\";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "permreportui-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _server;

        public StandIn()
        {
            Directory.CreateDirectory(Dir);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port + "/sites/dev";

            XElement site = XElement.Load(Path.Combine(Bin, "site.xml"));
            site.AddFirst(new XElement("Account", new XAttribute("LoginName", "CONTOSO\\erin"), new XAttribute("Password", Password)),
                          new XElement("Account", new XAttribute("LoginName", "dave@contoso.onmicrosoft.com"), new XAttribute("Password", Password), new XAttribute("Cloud", "true")));
            string siteFile = Path.Combine(Dir, "site.xml");
            site.Save(siteFile);

            string config = Path.Combine(Bin, "PermReport.exe.config");
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "(\"MsOnlineStsUrl\" value=\")[^\"]*", "${1}http://127.0.0.1:" + port + "/extSTS.srf"));
            // ServerExecUtil starts "PermReport.exe" from the current directory under Mono
            Environment.CurrentDirectory = Bin;

            _server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "SharePointServer.exe") + "\" " + port + " \"" + siteFile + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _server.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("The stand-in server did not start.");
        }

        public void Dispose()
        {
            try { _server.Kill(); } catch (InvalidOperationException) { }
            _server.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    public class ServerExecUtilTests : IClassFixture<StandIn>
    {
        private readonly StandIn _standIn;

        public ServerExecUtilTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        /// <summary>Runs PermReport.exe through createNewProcess; returns its exit code and output lines.</summary>
        private int Run(string args, AuthType auth, string user, string pass, string dom, string file, string url, typeName type, bool debug, List<string> lines)
        {
            using (Process proc = ServerExecUtil.createNewProcess(args, auth, user, pass, dom, file, url, type, debug, 30000,
                                                                  (s, e) => { lock (lines) lines.Add(e.Data); }, null))
            {
                // WaitForExit() also waits for the end of the redirected output
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        [Theory]
        [InlineData(AuthType.SingleSignIn, "", "", "", 0)]
        [InlineData(AuthType.Office365, "dave@contoso.onmicrosoft.com", "", StandIn.Password, 0)]
        [InlineData(AuthType.Office365, "dave@contoso.onmicrosoft.com", "", StandIn.Password + "x", 1)]
        [InlineData(AuthType.UserPassword, "erin", "CONTOSO", StandIn.Password, 0)]
        [InlineData(AuthType.UserPassword, "erin", "CONTOSO", "Pa\\\"ss word\"", 1)]
        public void LoginArgumentsReachPermReport(AuthType auth, string user, string dom, string pass, int exitCode)
        {
            string file = Path.Combine(_standIn.Dir, Guid.NewGuid().ToString("N") + ".csv");
            var lines = new List<string>();

            Assert.Equal(exitCode, Run(string.Empty, auth, user, pass, dom, file, _standIn.Url, typeName.spgroup, false, lines));
            // A sign-in refused by the stand-in writes no file; one that PermReport.exe got right writes the groups
            Assert.Equal(exitCode == 0 ? 7 : 0, File.Exists(file) ? File.ReadAllLines(file).Length : 0);
        }

        [Fact]
        public void CreateNewProcessRunsPermReportWithItsOptions()
        {
            string file = Path.Combine(_standIn.Dir, "site.csv");
            var lines = new List<string>();

            Assert.Equal(0, Run("/includeinherited /withGroupMember ", AuthType.UserPassword, "bob", "Secret!1", "CONTOSO", file, _standIn.Url, typeName.site, true, lines));
            Assert.Contains("Function getWebProp(True) start.", lines);
            Assert.Null(lines[lines.Count - 1]);
            // /includeinherited adds the rows of inherited objects, /withGroupMember the group file
            Assert.Contains("\"File\",\"Plan.docx\",\"" + _standIn.Url + "/Shared Documents/Reports/Plan.docx\",\"False\"", File.ReadAllLines(file));
            Assert.True(File.Exists(Path.Combine(_standIn.Dir, "site_spgreport.csv")));
        }

        [Fact]
        public void CreateNewProcessReturnsPermReportsErrorAndExitCode()
        {
            var lines = new List<string>();

            Assert.Equal(1, Run(string.Empty, AuthType.SingleSignIn, "", "", "", Path.Combine(_standIn.Dir, "none.csv"), _standIn.Url.Replace("/sites/dev", "/sites/none"), typeName.site, false, lines));
            Assert.Contains(lines, l => l != null && l.StartsWith("エラー: "));
        }
    }
}
