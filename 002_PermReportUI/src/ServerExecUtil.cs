/*
 * Builds the command line for PermReport.exe and starts it as a hidden child with redirected
 * output. createLoginArguments adds the login part from the chosen auth type, and
 * QuoteArgumentValue quotes the password. createNewProcess attaches the output handler before
 * starting, then either subscribes the exit handler and returns at once, or blocks for the given
 * timeout.
 */
using System;
using static PermReport.Program;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PermReportUI
{
	internal static class ServerExecUtil
	{
        /// <summary>
        /// Returns either an empty string or a fragment with a leading space, so it can be appended
        /// directly. Quotes in user and domain names are doubled, so a"b becomes /user:"a""b".
        /// </summary>
        public static string createLoginArguments(LoginInfoForm.AuthType LoginType, String UserName, String Password, String Domain)
        {
            string loginArgs;
            switch (LoginType)
            {
                case LoginInfoForm.AuthType.SingleSignIn:
                    loginArgs = string.Empty;
                    break;

                case LoginInfoForm.AuthType.Office365:
                    loginArgs
                        = string.Format(" /user:\"{0}\" /password:{1}", UserName.Replace("\"", "\"\""), QuoteArgumentValue(Password))
                    ;
                    break;

                case LoginInfoForm.AuthType.UserPassword:
                    loginArgs
                        = string.Format(" /user:\"{0}\" /password:{1} /domain:\"{2}\"", UserName.Replace("\"", "\"\""), QuoteArgumentValue(Password), Domain.Replace("\"", "\"\""))
                    ;
                    break;

                default:
                    loginArgs = string.Empty;
                    break;
            }

            return loginArgs;
        }

        // 空白や引用符を含む値が1つの引数として渡るよう引用符で囲む
        private static string QuoteArgumentValue(string value)
        {
            // Backslashes before a quote are doubled and the quote is escaped. For example, p\"x
            // becomes p\\\"x, which a standard argv parser reads back as p\"x.
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so that they do not escape the closing quote. For
            // example, ab\ becomes "ab\\" once wrapped.
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        public static Process createNewProcess(string args, LoginInfoForm.AuthType LoginType, String UserName, String Password, String Domain,
                                                String OutputFilePath, string ServerURL, typeName SelectedType, Boolean DebugMode, Int32 waitmsec,
                                                DataReceivedEventHandler OutputHandler, EventHandler ExitHandler)
        {
            // Process設定
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "PermReport.exe",
                    ErrorDialog = true,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    Arguments = args
                    + string.Format(" /type:{0} /url:\"{1}\" /file:\"{2}\" ", SelectedType.ToString(), ServerURL, OutputFilePath)
                    + createLoginArguments(LoginType, UserName, Password, Domain)
                    + (DebugMode ? " /debug" : string.Empty)
                }
            };

            // DataReceivedイベントハンドラをセット
            if (OutputHandler != null)
            {
                // The handler is attached before Start, which matches the note below about not
                // missing lines.
                proc.OutputDataReceived += OutputHandler;
            }

            // プロセス起動
            proc.Start();
            // Output lines are delivered only after BeginOutputReadLine. The handler is attached
            // before Start so no lines are missed. Standard error is read and dropped, so a full
            // pipe never blocks the child.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Exitイベント待ち
            if (ExitHandler != null)
            {
                // 終了イベントハンドラをセット
                // Exited is subscribed before EnableRaisingEvents, so a process that has already
                // exited still raises it.
                proc.Exited += ExitHandler;
                // With an exit handler the method returns while the child is still running.
                // Without one it blocks up to waitmsec and returns the process even if it has not
                // finished.
                proc.EnableRaisingEvents = true;
            }
            else
            {
                proc.WaitForExit(waitmsec);
            }

            // プロセスを返す
            return proc;
        }
	}
}
