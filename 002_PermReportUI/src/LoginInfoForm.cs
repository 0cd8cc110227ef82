/*
 * Dialog that collects how to sign in: the radio buttons choose an AuthType, and the text boxes
 * supply user, password and domain through the read-only properties. OK runs CheckInput and closes
 * with DialogResult.OK only when it returns null; otherwise the error is shown and the form stays
 * open.
 */
using System;
using System.Windows.Forms;

namespace PermReportUI
{
    /// <summary>
    /// ログイン情報入力画面
    /// </summary>
    public partial class LoginInfoForm : Form
    {
        /// <summary>
        /// 認証方法(ServerExecUtil.createLoginArguments で引数にする)
        /// </summary>
        public enum AuthType { SingleSignIn, Office365, UserPassword }

        public LoginInfoForm()
        {
            InitializeComponent();
        }

        public AuthType LoginType
        {
            get
            {
                // Office 365 is tested first, then user and password; with neither checked the
                // result is single sign-in, which is also the button checked at start.
                return rbOffice365.Checked ? AuthType.Office365
                    : rbUserPassword.Checked ? AuthType.UserPassword
                    : AuthType.SingleSignIn;
            }
        }

        public string UserName { get { return tbUser.Text; } }
        public string Password { get { return tbPassword.Text; } }
        public string Domain { get { return tbDomain.Text; } }

        /// <summary>
        /// 入力チェック。エラーがあればメッセージを、なければ null を返す
        /// </summary>
        internal static string CheckInput(AuthType authType, string user, string domain)
        {
            // Single sign-in needs no input; both other modes need a user name that is not blank
            // or whitespace, and the password is never checked, so an empty one passes.
            if (authType != AuthType.SingleSignIn && string.IsNullOrWhiteSpace(user))
            {
                return "ユーザー名を入力してください。";
            }
            // ドメインがないと PermReport.exe は Office 365 のユーザーとして扱う
            if (authType == AuthType.UserPassword && string.IsNullOrWhiteSpace(domain))
            {
                return "ドメインを入力してください。";
            }
            return null;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string error = CheckInput(LoginType, UserName, Domain);
            if (error != null)
            {
                // 画面は閉じずに入力を続ける
                MessageBox.Show(this, error, "入力エラー");
                return;
            }
            // Setting DialogResult on a modal form closes it and returns OK to the caller of
            // ShowDialog.
            DialogResult = DialogResult.OK;
        }
    }
}
