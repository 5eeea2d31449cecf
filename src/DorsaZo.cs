using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DorsaZo
{
    /// <summary>
    /// The program's start, and the settings that every form shares.
    /// Command line: DorsaZo.exe [-run] [script]. A script alone opens in the editor; with -run it
    /// is run unattended and the program exits with the run's exit code.
    /// </summary>
    public static class DorsaZo
    {
        public static string BrowserCommand;
        public static readonly string LocalManual = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorsaZo.pdf");
        public static readonly string URL_To_Product = "https://productinfo.example";

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // No main window unless a licence is held or the evaluation has days left.
            ActiveLock licence = new ActiveLock();
            if (!string.IsNullOrEmpty(licence.IsValid()))
            {
                new ActiveLockForm().ShowDialog();
                if (!string.IsNullOrEmpty(licence.IsValid()) && 30 - licence.UsedDays <= 0)
                    return 1;
            }

            MainForm form = new MainForm();
            foreach (string arg in args)
            {
                if (arg.Equals("-run", StringComparison.OrdinalIgnoreCase))
                    form.openRun = true;
                else
                {
                    form.ScriptPathname = Path.GetFullPath(arg);
                    form.openEdit = !form.openRun;
                }
            }
            Application.Run(form);
            return Environment.ExitCode;
        }

        /// <summary>
        /// Opens the manual at a command's section (a named destination in lower case), or at its
        /// start when section is null. Failures are shown to the user, never thrown.
        /// </summary>
        public static void OpenManualSection(in string section)
        {
            try
            {
                if (string.IsNullOrEmpty(BrowserCommand))
                    Process.Start(new ProcessStartInfo(LocalManual) { UseShellExecute = true });
                else
                    Process.Start(BrowserCommand, "\"" + new Uri(LocalManual).AbsoluteUri
                        + (string.IsNullOrEmpty(section) ? "" : "#nameddest=" + section.ToLower()) + "\"");
            }
            catch (Exception e)
            {
                MessageBox.Show("Could not open the manual: " + e.Message, "DorsaZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
