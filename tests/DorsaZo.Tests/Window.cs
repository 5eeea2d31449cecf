using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaZo.Tests
{
    /// <summary>Drives the real MainForm on a thread of its own, as a user of the window would.</summary>
    static class Window
    {
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>Runs work with a new MainForm on an STA thread and passes on what it throws.</summary>
        public static void With(Action<MainForm> work)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new MainForm())
                        work(form);
                }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("UI thread failed", failure);
        }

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
            With(form => { result = Run(form, script); form.Close(); });
            return result;
        }
    }
}
