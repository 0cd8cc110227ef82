/*
 * Runs the external report program as a child process and shows its progress in a modal window.
 * Show builds the form and opens it as a dialog, and the Shown event calls ExecGetData.
 * ExecGetData settles any existing output files, builds the option flags and starts the first run
 * through ExecutePermReportConsole. Output lines are posted to the text box on the UI thread, and
 * the exit handler either opens ResultsForm, reports an error, or for a comma-separated spgroup
 * URL list starts the next URL. The stop button and FormClosing both go through
 * StopConsoleProcess, and bCloseButton, proc, listUrls and bFailed are shared by all of these
 * handlers.
 */
using System;
using System.Security.AccessControl;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using static PermReport.Program;
using System.Collections.Generic;

namespace PermReportUI
{
    /// <summary>
    /// 取得前実行画面(実行中...表示)
    /// </summary>
    public partial class ExecutingForm : Form
    {
        // Waitingのタイムアウト時間
        const int WAIT_MSEC = 30 * 1000;
        /// <summary>
        /// Both timeouts reach createNewProcess as waitmsec, which uses them only when no exit
        /// handler is given. For example, 30 * 1000 is 30000 ms, and the debug value is 300000 ms.
        /// </summary>
        const int WAIT_MSEC_DEBUG = 300 * 1000;

        // グループ出力時のファイル名
        const string CSV_FILENAME_SUFFIX_FOR_GROUPS = "_spgreport";

        //　引数から引き継ぐ共通値初
        private String OutputFilePath;
        private Boolean DebugMode;
        /// <summary>
        /// Decides the run mode in ExecGetData: site and file get a single run, and spgroup gets
        /// one chained run per comma-separated URL.
        /// </summary>
        private typeName SelectedType;
        private LoginInfoForm.AuthType LoginType;
        private String UserName;
        private String Password;
        private String Domain;
        private String ServerURL;
        private Boolean IncludeInherited;
        private Boolean WithGroupMember;

        /// <summary>
        /// Holds the child process currently running. It is replaced on each chained run and read
        /// by the exit handler for ExitCode and by StopConsoleProcess to kill and release it.
        /// </summary>
        private System.Diagnostics.Process proc;
        /// <summary>
        /// Set only for spgroup. Its first entry is the URL being run now, and the exit handler
        /// removes it when that run ends.
        /// </summary>
        private List<string> listUrls;

        /// <summary>
        /// Switches btnStop from asking to stop to closing the form. It is set once the run ends or
        /// the user confirms a stop.
        /// </summary>
        private Boolean bCloseButton = false;
        // 複数URLの途中のURLで失敗したか
        private Boolean bFailed = false;

        /// <summary>
        /// コンストラクタ(パス指定)
        /// </summary>
        /// <param name="filePath">権限リストCSV出力先パス</param>
        /// <param name="isDebug">デバックフラグ</param>
        private ExecutingForm(typeName execType, LoginInfoForm.AuthType authType, String user, string pass, string dom, string url,
                                string filePath, Boolean withInherited, Boolean withGroupMember, Boolean isDebug)
        {
            // Must run first, because it creates the controls assigned or used below and
            // subscribes the Shown handler that starts the work.
            InitializeComponent();

            this.SelectedType = execType;
            this.LoginType = authType;
            this.UserName = user;
            this.Password = pass;
            this.Domain = dom;
            this.ServerURL = url;
            this.OutputFilePath = filePath;
            this.IncludeInherited = withInherited;
            this.WithGroupMember = withGroupMember;
            this.DebugMode = isDebug;

            // Closing from the title bar also goes through this handler, so the child process is
            // stopped with the window.
            this.FormClosing += ExecutingForm_FormClosing;
        }

        /// <summary>
        /// bCloseButton is set before the kill, so the exit event raised by the kill takes the
        /// final branch and does not chain to the next URL.
        /// </summary>
        private void ExecutingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 閉じた後は複数URLの次の実行を始めない
            bCloseButton = true;
            StopConsoleProcess();
        }

        /// <summary>
        /// 引数で受け取った各値を設定し、呼び出し元フォームを中止して表示する
        /// </summary>
        /// <param name="filePath">権限リストCSV出力先パス</param>
        /// <param name="isDebug">デバックフラグ</param>
        public static void Show(typeName execType, LoginInfoForm.AuthType authType, String user, string pass, string dom, string url,
                                string filePath, Boolean withInherited, Boolean withGroupMember, Boolean isDebug, Form ownerForm)
        {
            // 画面表示
            new ExecutingForm(execType, authType, user, pass, dom, url,
                                filePath, withInherited, withGroupMember, isDebug)
            {
                // Manual placement puts the window 30 px right of and below the owner. ShowDialog
                // blocks the caller until this form closes.
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(ownerForm.Location.X + 30, ownerForm.Location.Y + 30)
            }.ShowDialog();
        }

///ここから FormEvents

        private void frmExecuting_Shown(object sender, EventArgs e)
        {
            // The run starts on Shown, not in the constructor, so the window handle exists for
            // BeginInvoke and for owned message boxes.
            ExecGetData();
        }

        /// <summary>
        /// Starts one child for a single URL with two handlers. The exit handler may call this
        /// method again with the next URL, so an spgroup list runs strictly one URL at a time.
        /// </summary>
        private void ExecutePermReportConsole(string args, string url, int waitmsec)
        {
            /** 新しいプロセスで実行
             *　Waitなしでイベントハンドラをセットし
             * 終了イベントで処理終了 
            */
            proc = ServerExecUtil.createNewProcess(args, LoginType, UserName, Password, Domain, this.OutputFilePath, url, SelectedType, DebugMode, waitmsec,
                delegate (object obj, DataReceivedEventArgs e)
                    {
                        try
                        {
                            // Output events come from a background reader thread and can arrive
                            // after the form is closed, so disposed controls are skipped.
                            if (!Disposing && !IsDisposed)
                            {

                                // BeginInvoke queues ConsoleOut on the UI thread without making
                                // the reader thread wait for the text box update.
                                if (tbConsoleOut.InvokeRequired)
                                {
                                    // 呼び出し先の関数は、一定時間の処理を行うため、BeginInvokeでコールバック処理でUI更新
                                    this.BeginInvoke(new Action<string>(ConsoleOut), e.Data);
                                }
                                else
                                {
                                    // e.Data is null when the stream ends, and ConsoleOut shows
                                    // that as a line of dashes.
                                    ConsoleOut(e.Data);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 閉じた画面(ウィンドウハンドルなし)には表示しない
                            if (!IsHandleCreated) return;
                            MessageBox.Show(DebugMode ? ex.ToString() : ex.Message, "Error:100");
                            ConsoleOut("Error:100" + Environment.NewLine + (DebugMode ? ex.ToString() : ex.Message));
                        }
                    },
                delegate (Object sender, EventArgs e)
                    {
                        // 終了イベント
                        try
                        {
                            // The exit logic is wrapped in an Action so it runs on the UI thread,
                            // because Exited is raised on a background thread for this proc. Only
                            // process1 has a SynchronizingObject.
                            Action exit = () =>
                            {
                                // The final branch handles site and file runs, the last URL of a
                                // list, and any run after a stop or close. For example, with
                                // "u1,u2" the first exit sees Count 2 and chains, and the second
                                // sees Count 1 and finishes.
                                if (SelectedType != typeName.spgroup || listUrls.Count <= 1 || bCloseButton)
                                {
                                    if (!Disposing && !IsDisposed)
                                    {
                                        // 終了メッセージ表示
                                        tbConsoleOut.AppendText("End");

                                        // ProgressBarの進行を停止し、停止した状態で0にするとアニメーションが進まないので
                                        progBar.MarqueeAnimationSpeed = 0; //AnimationをOffにして停止した状態に

                                        btnStop.Text = "閉じる";
                                    }

                                    // Exitcodeを取得し、0以外の時、エラー表示
                                    int exitcode = -1;
                                    try
                                    {
                                        // ExitCode throws if the process object was already
                                        // released, for example by StopConsoleProcess. exitcode
                                        // then stays -1 and the run counts as failed.
                                        exitcode = proc.ExitCode;
                                    }
                                    catch
                                    {
                                    }
                                    // Success needs a zero exit code from this last run and no
                                    // nonzero code from any earlier chained run.
                                    if (exitcode == 0 && !bFailed)
                                    {
                                        Form frmResult = new ResultsForm(OutputFilePath, DebugMode);
                                        frmResult.StartPosition = FormStartPosition.Manual;
                                        frmResult.Location = new System.Drawing.Point(Location.X + 30, Location.Y + 30);
                                        frmResult.ShowDialog();
                                        // Runs after the results dialog is closed, so this form
                                        // closes behind it.
                                        Close();
                                    }
                                    else
                                    {
                                        MessageBox.Show("権限取得時にエラーが発生したか、強制終了されました" + Environment.NewLine +
                                                            "実行結果を確認してください。");

                                    }
                                    // From here on, btnStop only closes the form.
                                    bCloseButton = true;
                                }
                                else
                                {
                                    // 複数URLの場合
                                    int exitcode = -1;
                                    try
                                    {
                                        // The exit code is read before WaitForExit and Dispose,
                                        // because it cannot be read once the object is disposed.
                                        exitcode = proc.ExitCode;
                                        // The finished process is released once its output
                                        // has been read to the end.
                                        proc.WaitForExit();
                                        proc.Dispose();
                                    }
                                    catch
                                    {
                                    }
                                    // The finished URL is dropped, so the list shrinks by one
                                    // per run until Count is 1. A failed intermediate run
                                    // makes the whole run end as failed after the last URL.
                                    bFailed |= (exitcode != 0);
                                    // Dropping the head leaves the next URL at index 0 for the
                                    // chained call below.
                                    listUrls.RemoveAt(0);

                                    // 連続して次の実行
                                    ExecutePermReportConsole(args, listUrls[0], this.DebugMode ? WAIT_MSEC_DEBUG : WAIT_MSEC);
                                }
                            };

                            // 呼び出し先の関数は、一定時間の処理を行うため、BeginInvokeでコールバック処理でUI更新
                            this.BeginInvoke(exit);
                        }
                        catch (Exception ex)
                        {
                            // 閉じた画面(ウィンドウハンドルなし)には表示しない
                            if (!IsHandleCreated) return;
                            MessageBox.Show(DebugMode ? ex.ToString() : ex.Message, "Error:200");
                            ConsoleOut("Error:100" + Environment.NewLine + (DebugMode ? ex.ToString() : ex.Message));
                        }
                    }
                    );
        }

        /// <summary>
        /// Must run on the UI thread. Every line, including the null end marker, ends with a
        /// newline.
        /// </summary>
        private void ConsoleOut(String str)
        {
            // カーソルを最後尾に移動して、改行を追加して、Consoleからの出力を追加する。
            tbConsoleOut.Select(tbConsoleOut.TextLength, 0);
            tbConsoleOut.AppendText((str != null) ? str : "-------------------------");
            tbConsoleOut.AppendText(Environment.NewLine);
        }

        /// <summary>
        /// 権限取得処理
        ///　Global変数から引数作り上げ、Progress起動し、画面等の表示制御する
        /// 
        /// </summary>
        private void ExecGetData()
        {
            try
            {
                // Derives the group-member CSV name next to the main file. For example,
                // C:\out\perm.csv gives C:\out\perm_spgreport.csv.
                FileInfo fileInfo = new FileInfo(OutputFilePath);
                string csvGroupFilePath = Path.Combine(fileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(fileInfo.Name) + CSV_FILENAME_SUFFIX_FOR_GROUPS + fileInfo.Extension);

                // The prompt appears when the main file exists, or when the group file exists and
                // group members were requested.
                if (File.Exists(OutputFilePath) || (WithGroupMember && File.Exists(csvGroupFilePath)))
                {
                    // ファイルが存在する場合ファイルの上書き確認
                    DialogResult dr = MessageBox.Show("既存のファイルを上書きしますか？" + Environment.NewLine +
                        Environment.NewLine +
                        "\t「はい」を選択すると既存のファイルを消して処理を続けます" + Environment.NewLine +
                        Environment.NewLine +
                        "\t「いいえ」を選択すると既存のファイルに追記します" + Environment.NewLine +
                        Environment.NewLine +
                        "\t「キャンセル」を選択すると処理を中止します"
                        , "既存ファイル処理", MessageBoxButtons.YesNoCancel);

                    // "No" keeps the files, and the dialog text tells the user that output will be
                    // added to them.
                    switch (dr)
                    {
                        // はい
                        // 既存のファイルを削除して続行
                        case DialogResult.Yes:
                            // ファイルが存在する場合は削除
                            if (File.Exists(OutputFilePath))
                            {
                                File.Delete(OutputFilePath);
                            }
                            if (WithGroupMember && File.Exists(csvGroupFilePath))
                            {
                                File.Delete(csvGroupFilePath);
                            }
                            break;

                        // いいえ
                        // 処理なし
                        case DialogResult.No:
                            break;

                        // キャンセル
                        case DialogResult.Cancel:
                            Close();
                            return;

                        default:
                            // Any other dialog result is thrown and reported by the catch below as
                            // Error:300.
                            throw new Exception("選択された処理が不明です(" + dr + ")");
                    }
                }
            }
            catch (Exception er)
            {
                // Any failure here, including a path that FileInfo rejects, closes the form before
                // any process starts.
                MessageBox.Show(DebugMode ? er.ToString() : er.Message, "Error:300");
                ConsoleOut("Error:300" + Environment.NewLine + (DebugMode ? er.ToString() : er.Message));
                Close();
                return;
            }
  
            try
            {
                // Only the option flags are built here. createNewProcess appends the type, URL,
                // file, login and debug arguments.
                string args
                    = (this.IncludeInherited ? "/includeinherited " : string.Empty)
                    + (this.WithGroupMember ? "/withGroupMember " : string.Empty)
                ;

                switch (this.SelectedType)
                {
                    case typeName.site:
                    case typeName.file:
                        ExecutePermReportConsole(args, ServerURL, this.DebugMode ? WAIT_MSEC_DEBUG : WAIT_MSEC);
                        break;
                    case typeName.spgroup:
                        // URLをこのタイミングでSplit UrlList
                        listUrls = new List<string>(ServerURL.Split(",".ToCharArray()));
                        ExecutePermReportConsole(args, listUrls[0], this.DebugMode ? WAIT_MSEC_DEBUG : WAIT_MSEC);
                        break;
                    default:
                        // An unknown type is reported as Error:400, and the form closes.
                        throw new Exception("選択された範囲が不正です(" + SelectedType + ")");
                }
            }
            catch (Exception er)
            {
                MessageBox.Show(DebugMode ? er.ToString() : er.Message, "Error:400");
                ConsoleOut("Error:400" + Environment.NewLine + (DebugMode ? er.ToString() : er.Message));
                Close();
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // While a run may still be going, a click asks for confirmation only if a process was
            // started. Otherwise the click does nothing.
            if (bCloseButton == false)
            {
                try
                {
                    if (proc != null)
                    {
                        DialogResult dialogResult = MessageBox.Show(this, "処理を中止しますか？", string.Empty, MessageBoxButtons.YesNo);
                        if (dialogResult == DialogResult.Yes)
                        {
                            // The flag is set before the kill, so the resulting exit event reports
                            // the stop instead of chaining to the next URL.
                            this.btnStop.Text = "閉じる";
                            bCloseButton = true;
                            StopConsoleProcess();
                        }
                    }
                }
                catch (Exception er)
                {
                    MessageBox.Show(DebugMode ? er.ToString() : er.Message, "Error:500");
                    ConsoleOut("Error:500" + Environment.NewLine + (DebugMode ? er.ToString() : er.Message));
                }
            }
            else
            {
                try
                {
                    // Exceptions from closing an already closed or disposed form are swallowed.
                    Close();
                    Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called from both the stop button and FormClosing. It kills a running child, offers to
        /// delete the possibly partial main output file, then closes and disposes the process. Any
        /// outer exception is swallowed.
        /// </summary>
        private void StopConsoleProcess()
        {
            try
            {
                // ProgressBarの進行を停止し、停止した状態で0にするとアニメーションが進まないので
                progBar.MarqueeAnimationSpeed = 0;//Animationを停止

                if (proc != null)
                {
                    // After a normal exit HasExited is true, so there is no prompt and only the
                    // release below happens.
                    if (!proc.HasExited)
                    {
                        proc.Kill();
                        // The short pause gives the killed process time to let go of the output
                        // file before the delete prompt.
                        System.Threading.Thread.Sleep(200);

                        try
                        {
                            if (!String.IsNullOrEmpty(OutputFilePath))
                            {
                                if (System.IO.File.Exists(OutputFilePath))
                                {
                                    DialogResult dialogResult = MessageBox.Show("中止したため出力ファイルは不完全な可能性があります。" + Environment.NewLine + "不完全である可能性のあるファイルを削除しますか？", "不完全である可能性のファイル", MessageBoxButtons.YesNo);
                                    if (dialogResult == DialogResult.Yes)
                                    {
                                        // Only the main output file is offered for deletion here,
                                        // not the group-member file.
                                        System.IO.File.Delete(OutputFilePath);
                                    }
                                }
                            }
                        }
                        catch (Exception er)
                        {
                            MessageBox.Show(DebugMode ? er.ToString() : er.Message, "Error:600");
                            ConsoleOut("Error:600" + Environment.NewLine + (DebugMode ? er.ToString() : er.Message));
                        }
                    }

                    proc.Close();
                    proc.Dispose();
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Debug表示内容を保存
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.DefaultExt = "txt"; 
            dialog.Filter = "Text Files(*.txt)|*.txt|All files (*.*)|*.*";
            dialog.SupportMultiDottedExtensions = true;
            // The default name carries a timestamp in yyyyMMdd_HHmmss form.
            dialog.FileName = "PermissionReport_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A cancelled dialog writes nothing.
            if (dialog.ShowDialog() != DialogResult.OK) return;

            // An existing file of the same name is replaced, as the dialog asked.
            File.WriteAllText(dialog.FileName, tbConsoleOut.Text);

        }
   }
}
