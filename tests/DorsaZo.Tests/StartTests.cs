/*
 * Tests program start through Main. Each Start call writes the trial's first-run date to the
 * registry, queues an answer for the licence dialog and runs Main on Window's STA thread. That
 * thread puts back the registry, the current directory and the exit code afterwards. The tests
 * cover an unattended -run, a script opened in the editor, refused keys, and an ended trial.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>The start: the licence dialog, then the command line, through the program's Main.</summary>
    public class StartTests
    {
        /// <summary>Runs Main with args, the trial begun daysUsed days ago; licence answers the licence dialog.</summary>
        static int Start(Action<ActiveLockForm> licence, int daysUsed, params string[] args)
        {
            // This value is only a placeholder. OnStaThread throws if Main fails or hangs, so when
            // Start returns, the placeholder has been replaced by what Main returned.
            int code = -999;
            Window.OnStaThread(() =>
            {
                // The date sits daysUsed days back. With 29 the dialog reports 1 day left, and
                // with 30 the trial has ended.
                Window.Set(Registry.CurrentUser, @"Software\RalraVio\DorsaZo", "FirstRun", DateTime.Today.AddDays(-daysUsed).ToString("yyyy-MM-dd"));
                // This is queued before Main because Main shows the licence dialog modally and
                // waits on it.
                Window.Answer(licence);
                code = global::DorsaZo.DorsaZo.Main(args);
            });
            return code;
        }

        static void Evaluate(ActiveLockForm form) => Window.Click(form, "Evaluate");

        [Fact]
        public void RunOptionRunsTheScriptUnattendedAndEndsWithItsExitCode()
        {
            string dir = Window.Folder(), script = Path.Combine(dir, "job.dsx"), log = Path.Combine(dir, "job.log");
            // "@echo off" keeps command lines out of the log, so it holds only "hello". The exit 3
            // stops the run before "echo never".
            File.WriteAllText(script, $"@echo off\necho hello\nwritelog {log}\nexit 3\necho never\n");
            Assert.Equal(3, Start(Evaluate, 0, "-run", script));
            Assert.Equal("hello\r\n", File.ReadAllText(log, Encoding.Unicode));
        }

        [Fact]
        public void AScriptNamedAloneOpensInTheEditor()
        {
            string dir = Window.Folder(), script = Path.Combine(dir, "job.dsx"), text = null, title = null;
            File.WriteAllText(script, "echo hello\n");
            // The script is named without a folder, so the current directory must be its folder.
            // OnStaThread restores that directory afterwards.
            Directory.SetCurrentDirectory(dir);
            int code = Start(f =>
            {
                // The main window appears only after Evaluate, so its answer is queued from inside
                // the licence answer. The result pane is expected to be empty, which shows the
                // script was opened but not run.
                Window.Answer<MainForm>(m => { text = Window.Field<TextBox>(m, "TextScript").Text + Window.Field<Control>(m, "TextResult").Text; title = m.Text; m.Close(); });
                Evaluate(f);
            }, 0, "job.dsx");
            Assert.Equal(0, code);
            Assert.Equal("echo hello\n", text);
            Assert.Equal(Application.ProductName + " - job.dsx", title);
        }

        [Fact]
        public void TheLicenceDialogRefusesEveryKeyAndEvaluateGoesOnWhileTheTrialHasDaysLeft()
        {
            string left = null;
            bool refusedAndOpen = false, main = false;
            int code = Start(f =>
            {
                left = Window.Field<TextBox>(f, "txtRemaining").Text;
                f.txtKey.Text = "ABCD-EFGH-1234";
                // The refusal comes as a message box, which is answered first. The checks that
                // follow confirm the licence dialog stayed open.
                Window.Answer("DorsaZo - Bluefield Labs", "OK");
                Window.Click(f, "Register");
                refusedAndOpen = f.Visible;
                Window.Answer<MainForm>(m => { main = true; m.Close(); });
                Evaluate(f);
            }, 29);
            Assert.Equal("Your evaluation period has 1 days left! Please register.", left);
            Assert.True(refusedAndOpen);
            Assert.True(main);
            Assert.Equal(0, code);
        }

        [Fact]
        public void AnEndedTrialStopsAtTheLicenceDialog()
        {
            string left = null;
            bool evaluate = true;
            // With the trial over, Evaluate is disabled. Closing the dialog makes Main return 1
            // without trying to run the script.
            int code = Start(f =>
            {
                left = Window.Field<TextBox>(f, "txtRemaining").Text;
                evaluate = Window.Field<Button>(f, "ButtonEvaluate").Enabled;
                f.Close();
            }, 30, "-run", "never.dsx");
            Assert.Equal("Your evaluation period has expired! Please register.", left);
            Assert.False(evaluate);
            Assert.Equal(1, code);
        }
    }
}
