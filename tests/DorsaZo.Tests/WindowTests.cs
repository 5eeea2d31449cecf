/*
 * Tests the main window's File, Run, Options and Help menus by driving a real MainForm through
 * Window's helpers. A test first queues answers for the dialogs a click will show, then clicks the
 * menu item by its field name. It then checks the editor, the result pane, the title, the Recent
 * list or the files on disk. The preference and window-size tests build two forms within one
 * OnStaThread call, so that the second form reads what the first stored before the registry is put
 * back. File-opening tests register a recorder script for an extension to learn which file the
 * program opened.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>The window's menus and dialogs, used as a user uses them.</summary>
    public class WindowTests
    {
        static string Script(string text = "echo saved\n")
        {
            // Each call gets a new folder, so two scripts can both be named job.dsx.
            string path = Path.Combine(Window.Folder(), "job.dsx");
            File.WriteAllText(path, text);
            return path;
        }

        static TextBox Editor(MainForm form) => Window.Field<TextBox>(form, "TextScript");
        static string Result(MainForm form) => Window.Field<Control>(form, "TextResult").Text;
        static ToolStripMenuItem Item(MainForm form, string name) => Window.Field<ToolStripMenuItem>(form, name);
        /// <summary>
        /// The expected caption is the product name alone, or the product name followed by " - "
        /// and the file name. A leading "*" on the name marks unsaved changes.
        /// </summary>
        static string Title(string file = null) => Application.ProductName + (file == null ? "" : " - " + file);
        /// <summary>
        /// These are the Recent entries' texts, most recent first.
        /// </summary>
        static string[] Recent(MainForm form) => Item(form, "RecentToolStripMenuItem").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();

        /// <summary>Opens the script as the command line does, then shows the window.</summary>
        static void Open(MainForm form, string path)
        {
            // Both values are set before Show, and the tests rely on showing the window to load
            // the script into the editor.
            form.ScriptPathname = path;
            form.openEdit = true;
            form.Show();
        }

        /// <summary>
        /// "No" discards the typing. "Cancel" keeps it under the "*(new)" title. "Yes" asks for a
        /// file, and cancelling that file dialog also keeps the typing.
        /// </summary>
        [Theory]
        [InlineData("No", "", "")]
        [InlineData("Cancel", "echo typed", " - *(new)")]
        [InlineData("Yes", "echo typed", " - *(new)")]
        public void NewEmptiesTheEditorUnlessTheUserCancelsSavingAChangedScript(string answer, string left, string title)
        {
            Window.With(form =>
            {
                form.Show();
                Editor(form).Text = "echo typed";
                // Answers are queued before the menu click because each dialog is modal and blocks
                // the click until it is answered.
                Window.Answer("Unsaved Changes", answer);
                // Yes asks for a file, as the script has none; the user cancels that too.
                if (answer == "Yes") Window.Answer("Save Script", "Cancel");
                Window.Menu(form, "MenuFileNew");
                Assert.Equal(left, Editor(form).Text);
                Assert.Equal(Title() + title, form.Text);
            });
        }

        [Fact]
        public void OpenLoadsTheChosenScriptAndPutsItFirstInRecent()
        {
            string path = Script();
            Window.With(form =>
            {
                form.Show();
                Window.Answer("Open Script", d => Window.Choose(d, path));
                Window.Menu(form, "MenuFileOpen");
                Assert.Equal("echo saved\n", Editor(form).Text);
                Assert.Equal(Title("job.dsx"), form.Text);
                Assert.Equal(path, Recent(form)[0]);
                // A script just opened has no changes, so Save starts disabled.
                Assert.False(Item(form, "MenuFileSave").Enabled);
            });
        }

        [Fact]
        public void RecentReopensAScriptAfterAskingAboutTheChangedOne()
        {
            string first = Script("echo first\n"), second = Script("echo second\n");
            Window.With(form =>
            {
                Open(form, first);
                // After this open, Recent holds second at index 0 and first at index 1. Index 1
                // therefore reopens first, which moves it back to the top.
                Window.Answer("Open Script", d => Window.Choose(d, second));
                Window.Menu(form, "MenuFileOpen");
                Editor(form).AppendText("echo changed\n");
                Window.Answer("Unsaved Changes", "No");
                Item(form, "RecentToolStripMenuItem").DropDownItems[1].PerformClick();
                Assert.Equal("echo first\n", Editor(form).Text);
                Assert.Equal(new[] { first, second }, Recent(form).Take(2));
            });
            // "No" discarded the change, so second's file still holds its original text.
            Assert.Equal("echo second\n", File.ReadAllText(second));
        }

        [Fact]
        public void SaveWritesTheChangedScriptToItsFile()
        {
            string path = Script();
            Window.With(form =>
            {
                Open(form, path);
                // Any edit adds "*" to the title, and saving removes it.
                Editor(form).AppendText("echo more\n");
                Assert.Equal(Title("*job.dsx"), form.Text);
                Window.Menu(form, "MenuFileSave");
                Assert.Equal(Title("job.dsx"), form.Text);
                Assert.False(Item(form, "MenuFileSave").Enabled);
            });
            Assert.Equal("echo saved\necho more\n", File.ReadAllText(path));
        }

        [Fact]
        public void SaveOfANewScriptAsksForAFileAndAddsDsxToTheName()
        {
            string dir = Window.Folder(), path = Path.Combine(dir, "fresh.dsx");
            Window.With(form =>
            {
                form.Show();
                Editor(form).Text = "echo new\n";
                // The name is typed without an extension, and the file is written as fresh.dsx.
                Window.Answer("Save Script", d => Window.Choose(d, Path.Combine(dir, "fresh")));
                Window.Menu(form, "MenuFileSave");
                Assert.Equal(Title("fresh.dsx"), form.Text);
                Assert.Equal(path, Recent(form)[0]);
            });
            Assert.Equal("echo new\n", File.ReadAllText(path));
        }

        [Fact]
        public void SaveAsWritesTheScriptUnderAnotherName()
        {
            string path = Script(), copy = Path.Combine(Window.Folder(), "copy.dsx");
            Window.With(form =>
            {
                Open(form, path);
                Window.Answer("Save Script", d => Window.Choose(d, copy));
                Window.Menu(form, "MenuFileSaveAs");
                Assert.Equal(Title("copy.dsx"), form.Text);
            });
            Assert.Equal("echo saved\n", File.ReadAllText(copy));
        }

        [Fact]
        public void CloseEmptiesBothPanesAndLeavesTheClosedFileAlone()
        {
            string path = Script(), other = Path.Combine(Window.Folder(), "other.dsx");
            Window.With(form =>
            {
                Open(form, path);
                // The script is run so that the result pane has text for Close to empty.
                Window.Menu(form, "MenuRunStop");
                Editor(form).AppendText("echo changed\n");
                Window.Answer("Unsaved Changes", "No");
                Window.Menu(form, "MenuFileClose");
                Assert.Equal("", Editor(form).Text + Result(form));
                Assert.Equal(Title(), form.Text);
                Editor(form).Text = "echo other\n";
                // After Close the form no longer knows a file, so Save asks for one; the closed
                // file keeps its old text.
                Window.Answer("Save Script", d => Window.Choose(d, other));
                Window.Menu(form, "MenuFileSave");
            });
            Assert.Equal("echo saved\n", File.ReadAllText(path));
            Assert.Equal("echo other\n", File.ReadAllText(other));
        }

        /// <summary>
        /// Cancel leaves the window open and the file unchanged. Yes writes the change and closes
        /// the window.
        /// </summary>
        [Theory]
        [InlineData("Cancel", true, "echo saved\n")]
        [InlineData("Yes", false, "echo saved\necho changed\n")]
        public void ExitAsksToSaveAChangedScript(string answer, bool stays, string saved)
        {
            string path = Script();
            bool open = false;
            Window.With(form =>
            {
                Open(form, path);
                Editor(form).AppendText("echo changed\n");
                Window.Answer("Unsaved Changes", answer);
                Window.Menu(form, "MenuFileExit");
                open = form.Visible;
            });
            Assert.Equal(stays, open);
            Assert.Equal(saved, File.ReadAllText(path));
        }

        [Fact]
        public void RunShowsTheRunningStateAndStopEndsTheRun()
        {
            string during = null;
            Window.With(form =>
            {
                // This forms timer ticks on the UI thread while the endless loop runs. It records
                // the menu's caption mid-run, then clicks the same item again to stop the run.
                var stop = new Timer { Interval = 300 };
                stop.Tick += (s, e) => { stop.Dispose(); during = Item(form, "MenuRunStop").Text; Window.Menu(form, "MenuRunStop"); };
                stop.Start();
                // The stop is seen by the next command, goto's "User abort", or by the run's loop before it.
                Assert.Contains(Window.Run(form, "@echo off\n:top\ngoto top\n"), new[] { "3: goto top\nUser abort\n", "ExitCode=0\n" });
                Assert.Equal("&Run", Item(form, "MenuRunStop").Text);
            });
            Assert.Equal("&Stop", during);
        }

        [Fact]
        public void RunRunsOnlyTheSelectedLinesNumberedAsInTheEditor()
        {
            Window.With(form =>
            {
                form.Show();
                Editor(form).Text = "echo one\necho two\nlcd /no/such/dir\necho four\n";
                Editor(form).Select(9, 25);
                Window.Menu(form, "MenuRunStop");
                Assert.StartsWith("echo two\ntwo\nlcd /no/such/dir\n3: lcd /no/such/dir\nLCD: Cannot change directory", Result(form));
            });
        }

        [Fact]
        public void PreferencesAreKeptForTheNextStart()
        {
            string path = Script(), log = Path.ChangeExtension(path, ".diag.log");
            bool logging = false;
            Window.OnStaThread(() =>
            {
                // The licence check makes this key at every start.
                Registry.CurrentUser.CreateSubKey(@"Software\RalraVio\DorsaZo").Close();
                using (var form = new MainForm())
                {
                    Open(form, path);
                    // Both flags and the manual viewer are set and confirmed with OK, before the
                    // form closes and stores them.
                    Window.Answer<PreferencesForm>(p => { p.ClearResultBeforeRunning = p.LogDiagnostic = true; p.ManualBrowser = "viewer"; Window.Click(p, "OK"); });
                    Window.Menu(form, "PreferencesToolStripMenuItem");
                    form.Close();
                }
                // The command is cleared so that the second form has to restore "viewer" from the
                // stored preferences.
                global::DorsaZo.DorsaZo.BrowserCommand = null;
                using (var form = new MainForm())
                {
                    Open(form, path);
                    Window.Menu(form, "MenuRunStop");
                    Window.Menu(form, "MenuRunStop");
                    // The pane is emptied before each run, so it shows only the second run.
                    Assert.Equal("echo saved\nsaved\nExitCode=0\n", Result(form));
                    Assert.Equal("viewer", global::DorsaZo.DorsaZo.BrowserCommand);
                    Window.Answer<PreferencesForm>(p => { logging = p.LogDiagnostic; p.Close(); });
                    Window.Menu(form, "PreferencesToolStripMenuItem");
                }
            });
            Assert.True(logging);
            // The diagnostic log sits beside the script with the extension ".diag.log" and is read
            // as UTF-16.
            Assert.Contains(" saved" + Environment.NewLine, File.ReadAllText(log, Encoding.Unicode));
        }

        [Fact]
        public void PreferencesStoredAsNumbersAreReadAtTheStart()
        {
            string result = null;
            Window.OnStaThread(() =>
            {
                // The values are stored as numbers. ClearResultBeforeRunning set to 1 leaves only
                // the second run in the pane.
                Window.Set(Registry.CurrentUser, @"Software\RalraVio\DorsaZo", "ClearResultBeforeRunning", 1);
                Window.Set(Registry.CurrentUser, @"Software\RalraVio\DorsaZo", "LogDiagnostic", 0);
                using (var form = new MainForm())
                {
                    Window.Run(form, "echo a\n");
                    result = Window.Run(form, "echo b\n");
                }
            });
            Assert.Equal("echo b\nb\nExitCode=0\n", result);
        }

        [Fact]
        public void OpenDiagLogOpensTheLogThatPreferencesTurnedOn()
        {
            string path = Script(), dir = Path.GetDirectoryName(path), log = Path.ChangeExtension(path, ".diag.log");
            bool before = true;
            // Opening a .log file now launches the recorder, which writes its arguments to
            // dir/args.
            Window.Associate(".log", Window.Recorder(dir), () => Window.With(form =>
            {
                Open(form, path);
                // The menu item is disabled until the diagnostic log is turned on.
                before = Item(form, "OpenDiagLogToolStripMenuItem").Enabled;
                Window.Answer<PreferencesForm>(p => { p.LogDiagnostic = true; Window.Click(p, "OK"); });
                Window.Menu(form, "PreferencesToolStripMenuItem");
                Window.Menu(form, "MenuRunStop");
                Window.Menu(form, "OpenDiagLogToolStripMenuItem");
                Assert.Equal(new[] { log }, Window.Recorded(dir));
            }));
            Assert.False(before);
            Assert.Contains(" saved" + Environment.NewLine, File.ReadAllText(log, Encoding.Unicode));
        }

        [Fact]
        public void HelpManualOpensTheManualWithTheProgramRegisteredForPdf()
        {
            string dir = Window.Folder();
            Window.Associate(".pdf", Window.Recorder(dir), () => Window.With(form =>
            {
                form.Show();
                Window.Menu(form, "ManualToolStripMenuItem");
                // The manual's path must be the recorder's only argument.
                Assert.Equal(new[] { global::DorsaZo.DorsaZo.LocalManual }, Window.Recorded(dir));
            }));
        }

        [Fact]
        public void HelpAboutShowsTheInstallationCode()
        {
            string code = null;
            Window.With(form =>
            {
                form.Show();
                Window.Answer<AboutForm>(a => { code = Window.Field<TextBox>(a, "TextInstallation").Text; a.Close(); });
                Window.Menu(form, "AboutToolStripMenuItem");
            });
            // The installation code shown must equal ActiveLock.SoftwareCode.
            Assert.Equal(ActiveLock.SoftwareCode, code);
        }

        [Fact]
        public void TheWindowsSizeAndPlaceAreKeptForTheNextStart()
        {
            var bounds = new Rectangle(30, 40, 720, 530);
            Rectangle after = Rectangle.Empty;
            Window.OnStaThread(() =>
            {
                // The first form stores its bounds when it closes. The second form must come back
                // at exactly the same place and size.
                using (var form = new MainForm()) { form.Show(); form.Bounds = bounds; form.Close(); }
                using (var form = new MainForm()) { form.Show(); after = form.Bounds; }
            });
            Assert.Equal(bounds, after);
        }
    }
}
