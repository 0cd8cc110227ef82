using System.Linq;
using Xunit;

namespace PermReport.Tests
{
    /// <summary>Each way PermReport.exe signs in. The hidden group's row tells which account the server saw.</summary>
    public class SignInTests
    {
        /// <summary>
        /// Extra switches follow the fixed spgroup switches. A failed run fails the assertion with
        /// PermReport.exe's output as the message, and Single requires exactly one Secret Project
        /// row.
        /// </summary>
        static string SecretRow(StandIn sp, string[] args)
        {
            var r = sp.Run(new[] { "/type:spgroup", "/url:" + sp.Url("/sites/dev"), "/file:g.csv" }.Concat(args).ToArray());
            Assert.True(r.Item1 == 0, r.Item2);
            return sp.Lines("g.csv").Single(l => l.StartsWith("\"Secret Project\""));
        }

        [Fact]
        public void WindowsAccountAndDomainUser()
        {
            using (var sp = new StandIn())
            {
                Assert.EndsWith("\"False\",\"Web : Dev = /sites/dev, \"", SecretRow(sp, new string[0]));
                // Deleted between runs because spgroup output is appended to an existing file.
                System.IO.File.Delete(sp.PathOf("g.csv"));
                Assert.EndsWith("\"Bob Tanaka\",\"bob@contoso.example\",\"CONTOSO\\bob\",\"User\"", SecretRow(sp, new[] { "/user:bob", "/password:Secret!1", "/domain:CONTOSO" }));
            }
        }

        [Fact]
        public void Office365SignsInThroughTheSignInServiceAndCookies()
        {
            // Making carol the group's owner turns CanViewMembership to True in her row, showing
            // that the server saw her account.
            using (var sp = new StandIn(StandIn.Sample.Replace("Owner=\"CONTOSO\\bob\"", "Owner=\"carol@contoso.onmicrosoft.com\"")))
            {
                Assert.Contains("\"6\",\"True\"", SecretRow(sp, new[] { "/user:carol@contoso.onmicrosoft.com", "/password:Cloud#123" }));
            }
        }

        [Theory]
        [InlineData("bob", "/domain:CONTOSO", "(401) Unauthorized")]
        [InlineData("carol@contoso.onmicrosoft.com", "/debug", "Invalid user name or password.")]
        public void WrongPasswordExitsWithOne(string user, string extra, string message)
        {
            using (var sp = new StandIn())
            {
                // The expected message depends on the path: a domain user fails with HTTP 401, a
                // cloud account with the sign-in service's error.
                var r = sp.Run("/type:spgroup", "/url:" + sp.Url("/sites/dev"), "/file:g.csv", "/user:" + user, "/password:wrong", extra);
                Assert.Equal(1, r.Item1);
                Assert.Contains(message, r.Item2);
            }
        }

        [Fact]
        public void MixedModeSiteNeedsTheFormsHeader()
        {
            using (var sp = new StandIn(StandIn.Sample.Replace("<Site ", "<Site MixedMode=\"true\" ")))
            {
                // Without /mixedauth the mixed-mode site refuses the run; the same run with it
                // succeeds.
                Assert.Equal(1, sp.Run("/type:spgroup", "/url:" + sp.Url("/sites/dev"), "/file:g.csv").Item1);
                Assert.Equal(0, sp.Run("/type:spgroup", "/url:" + sp.Url("/sites/dev"), "/file:g.csv", "/mixedauth").Item1);
            }
        }
    }
}
