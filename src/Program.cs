/*
 * Entry point: sets up WinForms rendering, refuses to start once the built-in expiry date has
 * passed, and otherwise runs MainForm as the main window.
 */
using System;
using System.Windows.Forms;

namespace DateChanger
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the date parts are compared, so the program still runs on the expiry day itself
            // and stops from the following day.
            if (DateTime.Now.Date > MainForm.ExpiryDate.Date)
            {
                MessageBox.Show(
                    "이 프로그램의 사용 기한이 만료되었습니다.\n\n" +
                    "사용 가능 기한: " + MainForm.ExpiryDate.ToString("yyyy-MM-dd") + "\n" +
                    "현재 날짜:       " + DateTime.Now.ToString("yyyy-MM-dd") + "\n\n" +
                    "새 버전을 받으시려면 LANDANIA 에 문의해 주세요.",
                    "DwgTextReplacer — 사용 기한 만료",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            Application.Run(new MainForm());
        }
    }
}
