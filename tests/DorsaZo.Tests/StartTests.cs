using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DorsaZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void RunOptionRunsTheScriptWhenTheWindowLoads()
        {
            string script = Path.Combine(Path.GetTempPath(), "dorsazo-start-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(script, "echo hello\r\nlet n = 2 + 3\r\nif %n% = 5 then echo five\r\nif %n% = 6 then echo six\r\n");
            string result = null;
            Window.With(form =>
            {
                form.ScriptPathname = script;
                form.openRun = true;
                form.FormClosing += (s, e) => result = Window.Field<Control>(form, "TextResult").Text;
                Application.Run(form);
            });
            File.Delete(script);
            Assert.Contains("hello", result);
            Assert.Contains("five", result);
            Assert.DoesNotContain("six", result.Replace("if %n% = 6 then echo six", ""));
            Assert.Contains("ExitCode=0", result);
        }
    }
}
