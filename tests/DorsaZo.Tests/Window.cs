using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One window at a time: the program shares the registry, the current directory and static settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaZo.Tests
{
    /// <summary>Drives the real MainForm on a thread of its own, as a user of the window would.</summary>
    static class Window
    {
        static readonly string[] Keys = { @"Software\RalraVio\DorsaZo", @"Software\Obrefen\DocuShare Client\DsAxess" };
        static List<string> unanswered = new List<string>(), unexpected = new List<string>();

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>
        /// Runs work on an STA thread and passes on what it throws. The program's registry keys, the
        /// current directory, the manual's program and the exit code are put back afterwards; a
        /// dialog left open for ten seconds that no Answer waits for is cancelled and fails the test.
        /// </summary>
        public static void OnStaThread(Action work)
        {
            Exception failure = null;
            var saved = Keys.ToDictionary(k => k, k => Save(Registry.CurrentUser.OpenSubKey(k)));
            string directory = Directory.GetCurrentDirectory(), browser = global::DorsaZo.DorsaZo.BrowserCommand;
            unanswered.Clear(); unexpected.Clear();
            var thread = new Thread(() =>
            {
                var seen = new Dictionary<Form, DateTime>();
                var watchdog = new System.Windows.Forms.Timer { Interval = 250 };
                watchdog.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                    {
                        if (!seen.ContainsKey(f)) seen[f] = DateTime.Now;
                        else if (DateTime.Now - seen[f] > TimeSpan.FromSeconds(10)) { unexpected.Add(f.Text); f.DialogResult = DialogResult.Cancel; }
                    }
                };
                watchdog.Start();
                try { work(); }
                catch (Exception e) { failure = e; }
                watchdog.Dispose();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            bool ended = thread.Join(TimeSpan.FromSeconds(60));
            foreach (var k in Keys)
            {
                Flush(Registry.CurrentUser, k);
                Registry.CurrentUser.DeleteSubKeyTree(k, false);
                if (saved[k] != null) Restore(Registry.CurrentUser, k, saved[k]);
            }
            Directory.SetCurrentDirectory(directory);
            global::DorsaZo.DorsaZo.BrowserCommand = browser;
            Environment.ExitCode = 0;
            if (!ended) throw new TimeoutException("UI thread did not end");
            if (failure != null) throw new Exception("UI thread failed", failure);
            Assert.Empty(unexpected);
            Assert.Empty(unanswered);
        }

        /// <summary>Runs work with a new MainForm on an STA thread.</summary>
        public static void With(Action<MainForm> work) =>
            OnStaThread(() => { using (var form = new MainForm()) work(form); });

        /// <summary>Puts the script in the editor, clicks Run and returns the result pane.</summary>
        public static string Run(MainForm form, string script)
        {
            if (!form.Visible) form.Show();
            Field<Control>(form, "TextScript").Text = script;
            Field<ToolStripMenuItem>(form, "MenuRunStop").PerformClick();
            return Field<Control>(form, "TextResult").Text;
        }

        public static string Run(string script)
        {
            string result = null;
            With(form => { result = Run(form, script); Answer("Unsaved Changes", "No"); form.Close(); });
            return result;
        }

        /// <summary>Clicks a menu item of the form, named as its field is.</summary>
        public static void Menu(Form form, string item) => Field<ToolStripMenuItem>(form, item).PerformClick();

        /// <summary>
        /// From the UI thread: waits up to ten seconds for a shown form whose title starts with
        /// title, then hands it to answer once, as a user would answer a dialog.
        /// </summary>
        public static void Answer(string title, Action<Form> answer) => Answer(title, f => f.Text.StartsWith(title), answer);

        /// <summary>The same for the program's own form of type T.</summary>
        public static void Answer<T>(Action<T> answer) where T : Form => Answer(typeof(T).Name, f => f is T, f => answer((T)f));

        static void Answer(string name, Func<Form, bool> match, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var until = DateTime.Now.AddSeconds(10);
            unanswered.Add(name);
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (form == null && DateTime.Now < until) return;
                timer.Dispose();
                if (form == null) return;
                unanswered.Remove(name);
                answer(form);
            };
            timer.Start();
        }

        /// <summary>Answers the dialog by clicking its button of that caption.</summary>
        public static void Answer(string title, string button) => Answer(title, f => Click(f, button));

        public static void Click(Control owner, string caption) =>
            All<Button>(owner).First(b => b.Text.Replace("&", "") == caption).PerformClick();

        public static IEnumerable<T> All<T>(Control owner) where T : Control =>
            owner.Controls.Cast<Control>().SelectMany(c => All<T>(c).Concat(c is T t ? new[] { t } : new T[0]));

        /// <summary>Types the path into a file dialog and clicks its Open or Save button.</summary>
        public static void Choose(Form dialog, string path)
        {
            All<ComboBox>(dialog).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Click(dialog, dialog.Text.StartsWith("Save") ? "Save" : "Open");
        }

        /// <summary>A new empty folder under the temporary folder, removed when the tests end.</summary>
        public static string Folder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorsazo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
            return dir;
        }

        /// <summary>
        /// A shell script in folder that waits seconds, appends its arguments as one line to
        /// folder/args and exits with code; it stands for a viewer or a tool the user runs.
        /// </summary>
        public static string Recorder(string folder, int code = 0, int seconds = 0)
        {
            string path = Path.Combine(folder, "record.sh");
            File.WriteAllText(path, $"#!/bin/sh\nsleep {seconds}\necho \"$@\" >> \"$(dirname \"$0\")/args\"\nexit {code}\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>The lines the recorder wrote, once it has written count of them, or after five seconds.</summary>
        public static string[] Recorded(string folder, int count = 1)
        {
            string path = Path.Combine(folder, "args");
            for (int i = 0; i < 50 && (!File.Exists(path) || File.ReadAllLines(path).Length < count); i++) Thread.Sleep(100);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// Registers command as the open command for files ending in extension, in the registry's
        /// classes root, for as long as work runs; what was there before is put back.
        /// </summary>
        public static void Associate(string extension, string command, Action work)
        {
            var root = Registry.ClassesRoot;
            string type = "dorsazo.test" + extension;
            object before;
            using (var key = root.OpenSubKey(extension)) before = key?.GetValue("");
            try
            {
                Set(root, extension, "", type);
                Set(root, type + @"\shell\open\command", "", command);
                work();
            }
            finally
            {
                if (before == null) root.DeleteSubKeyTree(extension, false);
                else Set(root, extension, "", before);
                root.DeleteSubKeyTree(type, false);
            }
        }

        /// <summary>Sets a value, making its key where missing.</summary>
        public static void Set(RegistryKey root, string key, string name, object value)
        {
            using (var k = root.CreateSubKey(key)) k.SetValue(name, value);
        }

        class Saved { public Dictionary<string, (object, RegistryValueKind)> Values = new Dictionary<string, (object, RegistryValueKind)>(); public Dictionary<string, Saved> Keys = new Dictionary<string, Saved>(); }

        static Saved Save(RegistryKey key)
        {
            if (key == null) return null;
            var saved = new Saved();
            foreach (var name in key.GetValueNames()) saved.Values[name] = (key.GetValue(name), key.GetValueKind(name));
            foreach (var name in key.GetSubKeyNames()) saved.Keys[name] = Save(key.OpenSubKey(name));
            key.Close();
            return saved;
        }

        /// <summary>
        /// Writes out what the program changed under the key. Mono writes a change a few seconds
        /// later, and a late write into a key put back meanwhile would undo the restore.
        /// </summary>
        static void Flush(RegistryKey parent, string name)
        {
            using (var key = parent.OpenSubKey(name, true))
            {
                if (key == null) return;
                foreach (var sub in key.GetSubKeyNames()) Flush(key, sub);
                key.Flush();
            }
        }

        static void Restore(RegistryKey parent, string name, Saved saved)
        {
            using (var key = parent.CreateSubKey(name))
            {
                foreach (var v in saved.Values) key.SetValue(v.Key, v.Value.Item1, v.Value.Item2);
                foreach (var k in saved.Keys) Restore(key, k.Key, k.Value);
            }
        }
    }
}
