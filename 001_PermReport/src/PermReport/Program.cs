/*
 * Runs the command-line report. Main handles the license commands and returns early, then checks
 * /url, /file and /type, and caps output at 100 data rows for a trial edition. One PermReportMain
 * session feeds the lazy generators WebRows, ListRows, RoleRows and GroupRows, so SharePoint is
 * queried only as WriteCsv pulls rows. _rows is shared by every WriteCsv call in the run, so a
 * second group file counts toward the same cap. Passing the cap throws OperationCanceledException,
 * which Main reports as the trial notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PermReport
{
    /// <summary>
    /// PermReport.exe: SharePoint の権限を読み取り、CSV ファイルに書き出す。
    /// /type:site|file|spgroup /url:URL /file:CSV [/user:U /password:P [/domain:D]] [/mixedauth]
    /// [/includeinherited] [/withGroupMember] [/debug]、ライセンスは /importlicense:KEY /url:URL、/showlicense、/clearlicense
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Values accepted by /type, parsed case-insensitively in Main; anything else is rejected
        /// there.
        /// </summary>
        public enum typeName { site, file, spgroup }

        // 試用版で出力できるデータ行数
        const int TRIAL_MAX_ROWS = 100;

        // グループ出力時のファイル名
        const string CSV_FILENAME_SUFFIX_FOR_GROUPS = "_spgreport";

        /// <summary>
        /// RoleRows fills all eight columns, or only the first four for an object with no
        /// assignments or an inherited one.
        /// </summary>
        static readonly string[] PERMISSION_HEADER = { "Type", "Title", "URL", "HasUniquePermissions", "PrincipalType", "Name", "Account", "PermissionLevels" };
        /// <summary>
        /// GroupRows always fills the first five columns and adds the last four once per member.
        /// </summary>
        static readonly string[] GROUP_HEADER = { "Group", "Description", "ID", "CanViewMembership", "UsedBy", "MemberName", "Email", "Account", "MemberType" };

        private static bool _debug = false;
        /// <summary>
        /// Stays at int.MaxValue unless the edition is Trial.
        /// </summary>
        private static int _maxRows = int.MaxValue;
        /// <summary>
        /// Counts data rows across all WriteCsv calls of the run; header lines are not counted.
        /// </summary>
        private static int _rows = 0;

        public static void DebugLog(string message)
        {
            if (_debug)
            {
                Console.WriteLine(message);
            }
        }

        static int Main(string[] args)
        {
            Arguments arguments = new Arguments(args);
            // Flag switches count as set whenever the lookup is non-null.
            _debug = arguments["debug"] != null;
            string url = arguments["url"];
            string file = arguments["file"];

            try
            {
                // License commands run before /url and /file are checked and never produce a
                // report; /importlicense without /url falls through to the report checks.
                if (arguments["importlicense"] != null && url != null)
                {
                    Console.WriteLine(License.importLicense(arguments["importlicense"], url) ? "ライセンスキーを登録しました。" : "このライセンスキーは登録済みです。");
                    return 0;
                }
                if (arguments["showlicense"] != null || arguments["clearlicense"] != null)
                {
                    // One branch serves both commands; if both are given, showlicense wins and
                    // nothing is cleared.
                    List<string> keys = arguments["showlicense"] != null ? License.showLicense() : License.clearLicense();
                    keys.ForEach(Console.WriteLine);
                    Console.WriteLine((arguments["showlicense"] != null ? "登録済みのライセンスキー: " : "削除したライセンスキー: ") + keys.Count);
                    return 0;
                }

                typeName type;
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(file))
                {
                    Console.WriteLine("/url と /file を指定してください。");
                    return 1;
                }
                // IsDefined is needed because TryParse also accepts numeric strings, e.g. /type:7
                // parses to an undefined value and is rejected here, while /type:1 passes as file.
                if (!Enum.TryParse(arguments["type"], true, out type) || !Enum.IsDefined(typeof(typeName), type))
                {
                    Console.WriteLine("/type には site、file、spgroup のいずれかを指定してください。");
                    return 1;
                }

                // The cap is set before any output is written.
                if (License.checkEdition(url) == License.Edition.Trial)
                {
                    _maxRows = TRIAL_MAX_ROWS;
                }

                bool inherited = arguments["includeinherited"] != null;
                using (PermReportMain report = new PermReportMain(url, arguments["user"], arguments["password"], arguments["domain"], arguments["mixedauth"] != null))
                {
                    PermReportMain.WebProperty web;
                    switch (type)
                    {
                        case typeName.site:
                            // Site mode requests the site's roles (first flag true), then WebRows
                            // walks its lists, items and subsites.
                            web = Found(report.getWebProp(true, false, null));
                            WriteCsv(file, PERMISSION_HEADER, WebRows(report, web, inherited));
                            break;
                        case typeName.file:
                            // The full url is passed as the target, so only items whose path
                            // begins with it are written.
                            web = Found(report.getWebProp(false, false, null));
                            WriteCsv(file, PERMISSION_HEADER, ListRows(report, web.ServerRelativeUrl, url, inherited));
                            break;
                        default:
                            // spgroup mode returns here, so /withGroupMember never adds a second
                            // file for it.
                            WriteCsv(file, GROUP_HEADER, GroupRows(Found(report.getWebProp(false, true, null)).Groups));
                            return 0;
                    }

                    if (arguments["withGroupMember"] != null)
                    {
                        // The group file sits beside the CSV, e.g. /file:out\perm.csv gives the
                        // full path of out\perm_spgreport.csv.
                        string groupFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileNameWithoutExtension(file) + CSV_FILENAME_SUFFIX_FOR_GROUPS + Path.GetExtension(file));
                        // Runs after the main CSV is written and adds to the same row count, so
                        // under the trial cap it may get few rows or none.
                        WriteCsv(groupFile, GROUP_HEADER, GroupRows(report.GetGroupsWithMember(web)));
                    }
                }
                return 0;
            }
            catch (OperationCanceledException)
            {
                // Rows already written stay in the file, and the run still exits with 0.
                Console.WriteLine("試用版のため、出力は " + TRIAL_MAX_ROWS + " 行までです。すべてを出力するには、ライセンスキーを次のように登録してください: PermReport.exe /importlicense:<ライセンスキー> /url:<サイトのURL>");
                return 0;
            }
            catch (Exception ex)
            {
                // With /debug the full exception with its stack trace is printed, otherwise only
                // the message.
                Console.WriteLine("エラー: " + (_debug ? ex.ToString() : ex.Message));
                return 1;
            }
        }

        /// <summary>
        /// Turns a null lookup into an exception that Main reports as an error with exit code 1.
        /// </summary>
        private static PermReportMain.WebProperty Found(PermReportMain.WebProperty web)
        {
            if (web == null)
            {
                throw new Exception("サイトが見つからないか、接続できませんでした。");
            }
            return web;
        }

        /// <summary>
        /// UTF-8 で全項目を引用符で囲んで追記する。ヘッダー行は新しいファイルにだけ書く。
        /// 試用版の行数を超えると OperationCanceledException で終了する。
        /// </summary>
        private static void WriteCsv(string path, string[] header, IEnumerable<string[]> rows)
        {
            // Checked before the writer opens the file, since append mode creates it; an existing
            // file gets rows appended and no second header, whatever its columns.
            bool isNew = !File.Exists(path);
            // The byte order mark is written only when the stream starts empty, so appending adds
            // none.
            using (StreamWriter writer = new StreamWriter(path, true, new UTF8Encoding(true)))
            {
                if (isNew)
                {
                    writer.WriteLine(CsvLine(header));
                }
                foreach (string[] row in rows)
                {
                    // Checked before writing, so exactly _maxRows rows are written: with a cap of
                    // 100 the 101st row throws, and since rows are pulled lazily no further
                    // SharePoint queries run.
                    if (_rows >= _maxRows)
                    {
                        throw new OperationCanceledException();
                    }
                    _rows++;
                    writer.WriteLine(CsvLine(row));
                }
            }
        }

        private static string CsvLine(IEnumerable<string> fields)
        {
            // Every field is quoted and inner quotes are doubled, e.g. a"b becomes "a""b"; null
            // becomes an empty quoted field.
            return string.Join(",", fields.Select(f => "\"" + (f ?? string.Empty).Replace("\"", "\"\"") + "\""));
        }

        /// <summary>
        /// Web とそのリスト、アイテム、サブサイトの行。サブサイトは getListsInWeb が _webs の Web を置き換える前に読む。
        /// </summary>
        private static IEnumerable<string[]> WebRows(PermReportMain report, PermReportMain.WebProperty web, bool inherited)
        {
            // As an iterator, this runs only when enumeration starts, not when WebRows is called.
            List<PermReportMain.WebProperty> subWebs = report.getWebProp(false, false, web.ServerRelativeUrl).subWebs;

            foreach (string[] row in RoleRows(report, "Web", web.Title, web.FullUrl, web.Roles, inherited))
                yield return row;
            // Hidden lists are skipped; each visible list is passed as its own full url, so every
            // item in it qualifies.
            foreach (PermReportMain.ListProperty list in report.getListsInWeb(web.FullUrl, false).Where(l => l.Hidden == false))
                foreach (string[] row in ListRows(report, web.ServerRelativeUrl, list.FullUrl, inherited))
                    yield return row;
            // Each subsite repeats web, lists, then its own subsites, so output is depth-first in
            // that order.
            foreach (PermReportMain.WebProperty subWeb in subWebs)
                foreach (string[] row in WebRows(report, subWeb, inherited))
                    yield return row;
        }

        /// <summary>
        /// リストの行と、targetUrl 以下にあるアイテムの行 (500 件ずつ)。
        /// </summary>
        private static IEnumerable<string[]> ListRows(PermReportMain report, string webUrl, string targetUrl, bool inherited)
        {
            PermReportMain.ListPermissions list = report.getListPerms(webUrl, targetUrl);
            string listUrl = report.ServerRootUrl + list.ServerRelativeUrl;
            foreach (string[] row in RoleRows(report, "List", list.Title, listUrl, list.Roles, inherited))
                yield return row;

            // Normalised for a prefix test: unescaped, trailing slashes trimmed, lower-cased, then
            // one slash appended, e.g. .../Shared%20Documents/ becomes .../shared documents/. The
            // slash keeps a sibling like .../docs2 from matching .../docs.
            string target = Uri.UnescapeDataString(targetUrl).TrimEnd('/').ToLower() + "/";
            // Paging cursor updated by getItemPermsInList through ref; Guid.Empty both starts the
            // first page and ends the loop.
            Guid next = Guid.Empty;
            do
            {
                foreach (PermReportMain.ItemPermission item in report.getItemPermsInList(webUrl, list, ref next))
                {
                    string itemUrl = report.ServerRootUrl + item.ServerRelativeUrl;
                    // Both sides end in a slash, so the target itself matches as well as
                    // everything below it.
                    if ((itemUrl.ToLower() + "/").StartsWith(target))
                    {
                        // Row type is Folder for folders, File for other items in a library, Item
                        // otherwise.
                        foreach (string[] row in RoleRows(report, item.IsFolder ? "Folder" : (list.IsLibrary ? "File" : "Item"), item.TitleOrFileName, itemUrl, item.Roles, inherited))
                            yield return row;
                    }
                }
            } while (next != Guid.Empty);
        }

        /// <summary>
        /// 権限の割り当てごとに 1 行。継承しているオブジェクトは /includeinherited のときだけ 1 行書く。
        /// 書いた SharePoint グループは、最初に使われた場所とともに SPGroupNamesForListCheck に入れる。
        /// </summary>
        private static IEnumerable<string[]> RoleRows(PermReportMain report, string objType, string title, string url, List<PermReportMain.Role> roles, bool inherited)
        {
            // null roles is the inherited case; its single row has HasUniquePermissions False.
            if (roles == null)
            {
                if (inherited)
                    yield return new[] { objType, title, url, "False" };
                yield break;
            }
            // Unique permissions with no assignments still give one row marked True, so the object
            // stays in the report.
            if (roles.Count == 0)
                yield return new[] { objType, title, url, "True" };
            foreach (PermReportMain.Role role in roles)
            {
                // Only the first use of a group name is recorded with its UsedBy; later uses are
                // skipped, and ContainsKey keeps Add from meeting a duplicate key.
                if (role.ObjType == "SharePointGroup" && report.SPGroupNamesForListCheck.ContainsKey(role.Name) == false)
                {
                    report.SPGroupNamesForListCheck.Add(role.Name, role.UsedBy);
                }
                // Permission levels are joined into one field, e.g. Read and Edit give Read;Edit.
                yield return new[] { objType, title, url, "True", role.ObjType, role.Name, role.Account, string.Join(";", role.ACLs) };
            }
        }

        /// <summary>
        /// メンバーごとに 1 行。見えるメンバーがいないグループは 1 行。
        /// </summary>
        private static IEnumerable<string[]> GroupRows(List<PermReportMain.GroupProperty> groups)
        {
            foreach (PermReportMain.GroupProperty group in groups)
            {
                // ID and CanViewMembership go through ToString, so the bool appears as True or
                // False.
                string[] head = { group.GroupName, group.Description, group.ID.ToString(), group.CanViewMembership.ToString(), group.UsedBy };
                // A group with no visible members yields only these five columns, so it still
                // appears in the output.
                if (group.Members.Count == 0)
                    yield return head;
                foreach (PermReportMain.GroupMemberProperty member in group.Members)
                    yield return head.Concat(new[] { member.Name, member.Address, member.AccountName, member.TypeName }).ToArray();
            }
        }
    }
}
