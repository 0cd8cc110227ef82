/*
 * Runs PermReport.exe against StandIn sites and compares the CSV it writes row by row. It covers
 * the site report for a generated site and for the sample site, the file report under a folder
 * URL, and the group reports with and without /withGroupMember. Every field is quoted and embedded
 * quotes are doubled. Rows for objects that inherit permissions stop after HasUniquePermissions.
 * LicenseTests also builds its site with Site.
 */
using System;
using System.Linq;
using Xunit;

namespace PermReport.Tests
{
    /// <summary>The three reports and the group-member file, as PermReport.exe writes them from the stand-in.</summary>
    public class ReportTests
    {
        /// <summary>
        /// Header of the /type:site and /type:file reports; each role assignment of a reported
        /// object becomes one row after it.
        /// </summary>
        const string Header = "\"Type\",\"Title\",\"URL\",\"HasUniquePermissions\",\"PrincipalType\",\"Name\",\"Account\",\"PermissionLevels\"";
        /// <summary>
        /// Header of the group file, written as &lt;name&gt;_spgreport.csv beside a report, or as
        /// the /type:spgroup output itself.
        /// </summary>
        const string GroupHeader = "\"Group\",\"Description\",\"ID\",\"CanViewMembership\",\"UsedBy\",\"MemberName\",\"Email\",\"Account\",\"MemberType\"";

        /// <summary>A root web "/" with a list of <paramref name="count"/> items, a hidden list, and two levels of subwebs.</summary>
        internal static string Site(int count, Func<int, bool> unique)
        {
            // Items for which unique returns true get a title with a comma and escaped quotes plus
            // a role for Bob, so they exercise CSV quoting; the others carry no Role. For example,
            // count 3 with i => i == 2 gives "Item 1", the quoted item 2, then "Item 3".
            string items = string.Concat(Enumerable.Range(1, count).Select(i => unique(i)
                ? "<Item Title=\"Say &quot;hi&quot;, " + i + "\"><Role Principal=\"CONTOSO\\bob\" Levels=\"Read;Edit\" /></Item>"
                : "<Item Title=\"Item " + i + "\" />"));
            // Alice holds Full Control on the root web, Bob Read on the hidden list and Edit on
            // /sub/deep, while /sub has no Role element of its own.
            return "<Site WindowsAccount=\"CONTOSO\\alice\"><Account LoginName=\"CONTOSO\\alice\" Title=\"Alice\" /><Account LoginName=\"CONTOSO\\bob\" Title=\"Bob\" />"
                + "<Web Title=\"Top\" ServerRelativeUrl=\"/\"><Role Principal=\"CONTOSO\\alice\" Levels=\"Full Control\" />"
                + "<List Title=\"Big\" Url=\"Lists/Big\"><ContentType Id=\"0x01\" />" + items + "</List>"
                + "<List Title=\"Hidden\" Url=\"Lists/Hidden\" Hidden=\"true\"><Role Principal=\"CONTOSO\\bob\" Levels=\"Read\" /></List>"
                + "<Web Title=\"Sub\" ServerRelativeUrl=\"/sub\"><Web Title=\"Deep\" ServerRelativeUrl=\"/sub/deep\"><Role Principal=\"CONTOSO\\bob\" Levels=\"Edit\" /></Web></Web>"
                + "</Web></Site>";
        }

        [Fact]
        public void SiteReportClimbsToTheRootAndReadsItemsPastTheFirstPage()
        {
            // With 520 items and only item 510 unique, the one row the report must find lies far
            // down the list.
            using (var sp = new StandIn(Site(520, i => i == 510)))
            {
                // The URL names the deepest subweb, yet the expected rows begin at the root web,
                // so the report has to start from the site's root.
                var r = sp.Run("/type:site", "/url:" + sp.Url("/sub/deep"), "/file:r.csv");
                Assert.Equal(0, r.Item1);
                // Without /includeinherited only unique objects appear, and the hidden list is
                // left out despite its role. The item URL is the list's DispForm.aspx with the
                // item ID.
                Assert.Equal(new[]
                {
                    Header,
                    "\"Web\",\"Top\",\"" + sp.Url("/") + "\",\"True\",\"User\",\"Alice\",\"CONTOSO\\alice\",\"Full Control\"",
                    "\"Item\",\"Say \"\"hi\"\", 510\",\"" + sp.Url("/Lists/Big/DispForm.aspx?ID=510") + "\",\"True\",\"User\",\"Bob\",\"CONTOSO\\bob\",\"Read;Edit\"",
                    "\"Web\",\"Deep\",\"" + sp.Url("/sub/deep") + "\",\"True\",\"User\",\"Bob\",\"CONTOSO\\bob\",\"Edit\"",
                }, sp.Lines("r.csv"));
            }
        }

        [Fact]
        public void SiteReportWithIncludeInheritedWritesEveryObject()
        {
            using (var sp = new StandIn())
            {
                // With /includeinherited, inheriting objects also get a row, ending at
                // HasUniquePermissions False.
                Assert.Equal(0, sp.Run("/type:site", "/url:" + sp.Url("/sites/dev"), "/file:r.csv", "/includeinherited").Item1);
                var lines = sp.Lines("r.csv");
                Assert.Contains("\"List\",\"Documents\",\"" + sp.Url("/sites/dev/Shared Documents") + "\",\"False\"", lines);
                // The display page varies by item: TaskDisp.aspx for item 1 here, DispForm.aspx
                // for item 3.
                Assert.Contains("\"Item\",\"Set up the site\",\"" + sp.Url("/sites/dev/Lists/Tasks/TaskDisp.aspx?ID=1") + "\",\"False\"", lines);
                Assert.Contains("\"Item\",\"Plain item\",\"" + sp.Url("/sites/dev/Lists/Tasks/DispForm.aspx?ID=3") + "\",\"False\"", lines);
                Assert.Contains("\"Web\",\"Team A\",\"" + sp.Url("/sites/dev/teama") + "\",\"False\"", lines);
                Assert.Contains("\"Web\",\"Archive\",\"" + sp.Url("/sites/dev/teama/projx/archive") + "\",\"False\"", lines);
                // Form Templates stays out even when inherited objects are included.
                Assert.DoesNotContain(lines, l => l.Contains("Form Templates"));
                Assert.Equal(19, lines.Length);
            }
        }

        [Fact]
        public void FileReportWritesTheListAndWhatLiesUnderTheUrlWithItsGroups()
        {
            using (var sp = new StandIn())
            {
                // The folder URL is percent-encoded, but the expected URLs carry a literal space.
                var r = sp.Run("/type:file", "/url:" + sp.Url("/sites/dev/Shared%20Documents/Reports"), "/file:f.csv", "/includeinherited", "/withGroupMember");
                Assert.Equal(0, r.Item1);
                string docs = sp.Url("/sites/dev/Shared Documents");
                // The containing library comes first, then the folder, then each file below it; a
                // file with two role assignments gives two rows.
                Assert.Equal(new[]
                {
                    Header,
                    "\"List\",\"Documents\",\"" + docs + "\",\"False\"",
                    "\"Folder\",\"Reports\",\"" + docs + "/Reports\",\"False\"",
                    "\"File\",\"Budget.xlsx\",\"" + docs + "/Reports/Budget.xlsx\",\"True\",\"User\",\"Bob Tanaka\",\"CONTOSO\\bob\",\"Read\"",
                    "\"File\",\"Budget.xlsx\",\"" + docs + "/Reports/Budget.xlsx\",\"True\",\"SharePointGroup\",\"Secret Project\",\"Secret Project\",\"Contribute\"",
                    "\"File\",\"Plan.docx\",\"" + docs + "/Reports/Plan.docx\",\"False\"",
                }, sp.Lines("f.csv"));
                // Only the group used by a reported object is listed. Secret Project cannot show
                // its membership, so its row has no member columns. UsedBy gives a label, the
                // title and the server-relative path, followed by a comma and a space.
                Assert.Equal(new[]
                {
                    GroupHeader,
                    "\"Secret Project\",\"Membership hidden\",\"6\",\"False\",\"Item : Budget.xlsx - /sites/dev/Shared Documents/Reports/Budget.xlsx, \"",
                }, sp.Lines("f_spgreport.csv"));
            }
        }

        [Fact]
        public void SiteReportWithGroupMemberListsTheMembersOfEveryUsedGroup()
        {
            using (var sp = new StandIn())
            {
                Assert.Equal(0, sp.Run("/type:site", "/url:" + sp.Url("/sites/dev"), "/file:r.csv", "/withGroupMember").Item1);
                var lines = sp.Lines("r_spgreport.csv");
                Assert.Equal(GroupHeader, lines[0]);
                // A group with visible members gives one row per member; here the member is a
                // security group with an empty Email.
                Assert.Contains("\"Dev Members\",\"Members of Dev\",\"4\",\"True\",\"Root Web : Dev - /sites/dev, \",\"Sales\",\"\",\"CONTOSO\\sales\",\"SecurityGroup\"", lines);
                // The Dev Visitors row ends after UsedBy, with no member columns.
                Assert.Contains("\"Dev Visitors\",\"Visitors of Dev\",\"5\",\"True\",\"Root Web : Dev - /sites/dev, \"", lines);
                // The header plus six rows.
                Assert.Equal(7, lines.Length);
            }
        }

        [Fact]
        public void SpgroupRunsAppendToOneFileUnderOneHeader()
        {
            using (var sp = new StandIn())
            {
                Assert.Equal(0, sp.Run("/type:spgroup", "/url:" + sp.Url("/sites/dev"), "/file:g.csv").Item1);
                // a value may also follow its switch after a space, a URL with its colons included
                Assert.Equal(0, sp.Run("/type:spgroup", "/url", sp.Url("/sites/dev/teama"), "/file:g.csv").Item1);
                var lines = sp.Lines("g.csv");
                // Both runs write to g.csv: 13 lines under a single header, so the second run
                // appends its rows without a new header.
                Assert.Equal(13, lines.Length);
                Assert.Single(lines, GroupHeader);
                // In spgroup output UsedBy separates title and path with "=", and names the web
                // that the run's URL pointed at.
                Assert.Contains("\"Dev Owners\",\"Owners of Dev\",\"3\",\"True\",\"Web : Team A = /sites/dev/teama, \",\"Alice Sato\",\"alice@contoso.example\",\"CONTOSO\\alice\",\"User\"", lines);
                Assert.Contains("\"Secret Project\",\"Membership hidden\",\"6\",\"False\",\"Web : Dev = /sites/dev, \"", lines);
            }
        }
    }
}
