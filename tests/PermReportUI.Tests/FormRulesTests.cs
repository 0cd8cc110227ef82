/*
 * Checks the input rules of the UI forms through their static CheckInput helpers, where a null
 * result means the input is accepted. It also checks the CSV reader that fills the results window.
 */
using System.Data;
using System.IO;
using System.Text;
using Xunit;
using AuthType = PermReportUI.LoginInfoForm.AuthType;

namespace PermReportUI.Tests
{
    public class FormRulesTests
    {
        [Theory]
        [InlineData("", "r.csv", false)]
        [InlineData(" ", "r.csv", false)]
        [InlineData("http://sp/sites/dev", "", false)]
        [InlineData("http://sp/sites/dev", "r.csv", true)]
        public void MainFormNeedsUrlAndFile(string url, string file, bool ok)
        {
            // A blank or whitespace-only URL fails, as does an empty file name.
            Assert.Equal(ok, MainForm.CheckInput(url, file) == null);
        }

        [Theory]
        [InlineData(AuthType.SingleSignIn, "", "", true)]
        [InlineData(AuthType.Office365, "", "", false)]
        [InlineData(AuthType.Office365, "carol@contoso.onmicrosoft.com", "", true)]
        [InlineData(AuthType.UserPassword, "", "CONTOSO", false)]
        [InlineData(AuthType.UserPassword, "bob", "", false)]
        [InlineData(AuthType.UserPassword, "bob", "CONTOSO", true)]
        public void LoginInfoFormNeedsUserAndDomain(AuthType auth, string user, string domain, bool ok)
        {
            // Single sign-in needs nothing, Office 365 needs only a user, and user-password needs
            // both a user and a domain.
            Assert.Equal(ok, LoginInfoForm.CheckInput(auth, user, domain) == null);
        }

        [Fact]
        public void ResultsFormReadsQuotedCsv()
        {
            string file = Path.GetTempFileName();
            // Written with a BOM. The second field holds a comma and doubled quotes, and the last
            // row has only two fields.
            File.WriteAllText(file, "\"Type\",\"Title\",\"Name\"\r\n\"File\",\"a, \"\"b\"\"\",\"CONTOSO\\bob\"\r\n\"List\",\"Tasks\"\r\n", new UTF8Encoding(true));

            DataTable table = ResultsForm.LoadCsv(file);
            File.Delete(file);

            // The header row gives the column names, with no BOM left on the first one.
            Assert.Equal(new[] { "Type", "Title", "Name" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
            Assert.Equal(2, table.Rows.Count);
            // Quoting is undone: surrounding quotes are removed and doubled quotes become one.
            Assert.Equal(new object[] { "File", "a, \"b\"", "CONTOSO\\bob" }, table.Rows[0].ItemArray);
            // The two-field row still loads, with its Title filled.
            Assert.Equal("Tasks", table.Rows[1]["Title"]);
        }
    }
}
