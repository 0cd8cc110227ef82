using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PermReport.Tests;
using Xunit;
using static PermReport.Program;
using AuthType = PermReportUI.LoginInfoForm.AuthType;

namespace PermReportUI.Tests
{
    /// <summary>
    /// The console tests' stand-in with the sample site and two more accounts whose password has quotes,
    /// a space and a trailing backslash. ServerExecUtil starts its copy of PermReport.exe.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public const string Password = "Pa\\\"ss word\"\\";
        public readonly StandIn Server;

        public StandInFixture()
        {
            XElement site = XElement.Parse(StandIn.Sample);
            site.AddFirst(new XElement("Account", new XAttribute("LoginName", "CONTOSO\\erin"), new XAttribute("Password", Password)),
                          new XElement("Account", new XAttribute("LoginName", "dave@contoso.onmicrosoft.com"), new XAttribute("Password", Password), new XAttribute("Cloud", "true")));
            Server = new StandIn(site.ToString());
            // ServerExecUtil starts "PermReport.exe" from the current directory under Mono
            Environment.CurrentDirectory = Server.Dir;
        }

        public string Dir { get { return Server.Dir; } }
        public string Url { get { return Server.Url("/sites/dev"); } }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class ServerExecUtilTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _standIn;

        public ServerExecUtilTests(StandInFixture standIn)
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
        [InlineData(AuthType.Office365, "dave@contoso.onmicrosoft.com", "", StandInFixture.Password, 0)]
        [InlineData(AuthType.Office365, "dave@contoso.onmicrosoft.com", "", StandInFixture.Password + "x", 1)]
        [InlineData(AuthType.UserPassword, "erin", "CONTOSO", StandInFixture.Password, 0)]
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

        [Fact]
        public void ChildWritingMuchToStandardErrorStillEnds()
        {
            // a PermReport.exe that fills the standard error pipe before it ends
            string dir = Directory.CreateDirectory(Path.Combine(_standIn.Dir, "noisy")).FullName;
            File.WriteAllText(Path.Combine(dir, "PermReport.exe"), "#!/bin/sh\nhead -c 1000000 /dev/zero >&2\n");
            Process.Start("chmod", "+x \"" + Path.Combine(dir, "PermReport.exe") + "\"").WaitForExit();
            Environment.CurrentDirectory = dir;
            try
            {
                using (Process proc = ServerExecUtil.createNewProcess(string.Empty, AuthType.SingleSignIn, "", "", "", "r.csv", _standIn.Url, typeName.site, false, 10000, null, null))
                {
                    Assert.True(proc.HasExited);
                }
            }
            finally
            {
                Environment.CurrentDirectory = _standIn.Dir;
            }
        }

        /// <summary>A group run over two URLs in the executing window, closed while it runs or left to finish; the results window only after every URL succeeded.</summary>
        [Theory]
        [InlineData(true, "/sites/dev", 0, false)]
        [InlineData(false, "/sites/dev", 13, true)]
        [InlineData(false, "/sites/none", 7, false)]
        public void GroupRunOverSeveralUrlsGoesOnUntilTheWindowCloses(bool closeWindow, string first, int lines, bool results)
        {
            string file = Path.Combine(_standIn.Dir, Guid.NewGuid().ToString("N") + ".csv");
            var closed = new List<Form>();
            var ui = new Thread(() =>
            {
                using (var owner = new Form())
                using (var closer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // closes the topmost window: a message box or the results window, and the executing window once it has
                    // started the first URL, or once it has ended when it is left to run
                    closer.Tick += (s, e) =>
                    {
                        Form top = Application.OpenForms.Cast<Form>().Last();
                        if (top != owner && (closeWindow || !(top is ExecutingForm) || top.Controls.OfType<Button>().Any(b => b.Text == "閉じる")))
                        {
                            closed.Add(top);
                            top.Close();
                        }
                    };
                    owner.Shown += (s, e) =>
                    {
                        closer.Start();
                        ExecutingForm.Show(typeName.spgroup, AuthType.SingleSignIn, "", "", "", _standIn.Server.Url(first) + "," + _standIn.Url, file, false, false, false, owner);
                        // long enough for the second URL's run
                        for (DateTime until = DateTime.Now.AddSeconds(8); DateTime.Now < until; Thread.Sleep(50)) Application.DoEvents();
                        owner.Close();
                    };
                    Application.Run(owner);
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            Assert.Equal(lines, File.Exists(file) ? File.ReadAllLines(file).Length : 0);
            Assert.Equal(results, closed.Any(f => f is ResultsForm));
        }
    }
}
