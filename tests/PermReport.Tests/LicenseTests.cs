/*
 * Drives PermReport.exe through StandIn. It checks that licence keys can be imported, listed and
 * cleared, and that a run with a registered key is still capped at the trial's 100 data rows. It
 * also checks that a missing /url or /file, or an unknown /type, exits with code 1 before any
 * output file is written.
 */
using System.IO;
using Xunit;

namespace PermReport.Tests
{
    /// <summary>The licence commands, the trial limit, and the switches that stop a run before it starts.</summary>
    public class LicenseTests
    {
        [Fact]
        public void LicenceCommandsKeepTheKeysAndTheTrialStaysInForce()
        {
            using (var sp = new StandIn(ReportTests.Site(150, i => true)))
            {
                string url = "/url:" + sp.Url("/");
                Assert.Contains("登録済みのライセンスキー: 0", sp.Run("/showlicense").Item2);
                Assert.Contains("ライセンスキーを登録しました。", sp.Run("/importlicense:NOT-A-KEY", url).Item2);
                // A second import of the same key must be reported as already registered rather
                // than added again.
                Assert.Contains("このライセンスキーは登録済みです。", sp.Run("/importlicense:NOT-A-KEY", url).Item2);
                // The stored entry pairs the key with the site URL given by /url, lower-cased.
                Assert.Contains("NOT-A-KEY," + sp.Url("/").ToLower(), sp.Run("/showlicense").Item2);

                var r = sp.Run("/type:site", url, "/file:r.csv");
                Assert.Equal(0, r.Item1);
                Assert.Contains("試用版のため、出力は 100 行までです。", r.Item2);
                // 101 lines are the header plus the 100-row trial cap, although the site has 150
                // unique items.
                Assert.Equal(101, sp.Lines("r.csv").Length);

                Assert.Contains("削除したライセンスキー: 1", sp.Run("/clearlicense").Item2);
                Assert.Contains("登録済みのライセンスキー: 0", sp.Run("/showlicense").Item2);
            }
        }

        [Theory]
        [InlineData("/type:site", "/file:r.csv", "/url と /file を指定してください。")]
        [InlineData("/type:site", "/url:URL", "/url と /file を指定してください。")]
        [InlineData("/type:web", "/url:URL", "/type には site、file、spgroup のいずれかを指定してください。")]
        public void MissingOrUnknownSwitchesExitWithOne(string type, string other, string message)
        {
            using (var sp = new StandIn())
            {
                // The third switch supplies what each case doesn't test: /file for the
                // unknown-type case, so that only /type is wrong, otherwise /debug as filler.
                var r = sp.Run(type, other.Replace("URL", sp.Url("/sites/dev")), type == "/type:web" ? "/file:r.csv" : "/debug");
                Assert.Equal(1, r.Item1);
                Assert.Contains(message, r.Item2);
                Assert.False(File.Exists(sp.PathOf("r.csv")));
            }
        }
    }
}
