/*
 * Shows the CSV written by a run in a read-only grid. The constructor stores the file path and
 * debug flag, and on Load the file goes through LoadCsv into a DataTable bound to the grid. If
 * reading fails, the error is shown in a message box, with the full exception text in debug mode,
 * and the form stays open with an empty grid.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace PermReportUI
{
    /// <summary>
    /// 取得結果画面(出力CSVの一覧表示)
    /// </summary>
    public partial class ResultsForm : Form
    {
        private String OutputFilePath;
        private Boolean DebugMode;

        public ResultsForm(string outputFilePath, bool debugMode)
        {
            InitializeComponent();

            this.OutputFilePath = outputFilePath;
            this.DebugMode = debugMode;
            this.Text = "取得結果 - " + outputFilePath;
        }

        /// <summary>
        /// CSVを読み込む。1行目を列名にする
        /// </summary>
        internal static DataTable LoadCsv(string path)
        {
            DataTable table = new DataTable();
            // The file is read as UTF-8. With quoted fields enabled, a field in double quotes may
            // contain commas.
            using (TextFieldParser parser = new TextFieldParser(path, Encoding.UTF8))
            {
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;

                string[] header = parser.ReadFields();
                if (header == null)
                {
                    // 空のファイル
                    return table;
                }
                foreach (string name in header)
                {
                    // A header name repeated in the first line makes Columns.Add throw, and
                    // ResultsForm_Load reports that as the error box.
                    table.Columns.Add(name);
                }
                // A row with more fields than the header makes Rows.Add throw, and that also ends
                // in the error box.
                while (!parser.EndOfData)
                {
                    // 項目の足りない行は残りが空になる
                    table.Rows.Add(parser.ReadFields());
                }
            }
            return table;
        }

        private void ResultsForm_Load(object sender, EventArgs e)
        {
            try
            {
                dgvResults.DataSource = LoadCsv(OutputFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, DebugMode ? ex.ToString() : ex.Message, "Error:700");
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
