/*
 * Collects the report settings: a scope chosen from the console program's typeName values, a site
 * URL, an output CSV path and three check boxes. The Browse button only fills the path box. The
 * Run button checks the URL and path with CheckInput, then shows LoginInfoForm modally. Only if
 * that dialog returns OK does it pass the scope, the sign-in fields, the trimmed URL and path, the
 * three flags and this form as owner to ExecutingForm.Show.
 */
using System;
using System.Windows.Forms;
using static PermReport.Program;

namespace PermReportUI
{
    /// <summary>
    /// メイン画面(取得条件の入力)
    /// </summary>
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();

            // 取得範囲はコンソールの typeName から選ぶ
            cbType.Items.AddRange(new object[] { typeName.site, typeName.file, typeName.spgroup });
            // Index 0 is typeName.site, so a scope is always selected. Without it SelectedItem
            // would be null, and unboxing it in btnRun_Click would throw.
            cbType.SelectedIndex = 0;
        }

        /// <summary>
        /// 入力チェック。エラーがあればメッセージを、なければ null を返す
        /// </summary>
        internal static string CheckInput(string url, string filePath)
        {
            // Whitespace-only text counts as empty. The URL is tested first, so when both boxes
            // are blank only the URL message comes back.
            if (string.IsNullOrWhiteSpace(url))
            {
                return "サイトURLを入力してください。";
            }
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return "出力ファイルを指定してください。";
            }
            return null;
        }

        /// <summary>
        /// 出力ファイルの選択
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.DefaultExt = "csv";
                dlg.Filter = "CSV Files(*.csv)|*.csv|All files (*.*)|*.*";
                // 上書きの確認は実行画面で行う
                dlg.OverwritePrompt = false;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    tbFile.Text = dlg.FileName;
                }
            }
        }

        /// <summary>
        /// 入力チェック後、ログイン情報を入力して実行画面を表示する
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e)
        {
            // The untrimmed text is checked here and trimmed only when passed on. A value padded
            // with spaces still passes, because IsNullOrWhiteSpace looks past the padding.
            string error = CheckInput(tbUrl.Text, tbFile.Text);
            if (error != null)
            {
                MessageBox.Show(this, error, "入力エラー");
                return;
            }

            using (LoginInfoForm login = new LoginInfoForm())
            {
                if (login.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The items were added as typeName values, so SelectedItem unboxes straight to the
                // enum. The login fields are read before the using block disposes the dialog.
                ExecutingForm.Show((typeName)cbType.SelectedItem, login.LoginType, login.UserName, login.Password, login.Domain,
                                    tbUrl.Text.Trim(), tbFile.Text.Trim(), cbInherited.Checked, cbGroupMember.Checked, cbDebug.Checked, this);
            }
        }
    }
}
