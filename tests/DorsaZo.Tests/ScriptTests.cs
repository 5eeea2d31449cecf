/*
 * Tests the script language and the local commands by feeding scripts to Window.Run and comparing
 * the text left in the result pane, which ends with an ExitCode line when a run finishes. When a
 * test also needs Environment.ExitCode, a control on the form or a dialog answer, it wraps the run
 * in Window.With. Window.Folder, Window.Recorder and Window.Recorded give a folder and a program
 * whose received arguments can be read back, and the exec, lopen and help tests use them to see
 * what was launched. Commands are echoed by default, so most scripts begin with "@echo off", and
 * with it the first error line counts as 2.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>The script language and the local commands, each run through the real window.</summary>
    public class ScriptTests
    {
        [Fact]
        public void EchoPrintsItsTextAndEchoesEachCommandLineUnlessOffOrAt()
        {
            // While echo is on, each command is shown before its output. A leading @ hides one
            // line, and echo off hides the lines after it. # starts a comment only outside quotes,
            // and quotes are removed from the printed text.
            string result = Window.Run("echo one # note\n@echo 'two # kept'\necho off\necho three\necho\necho on\necho \"four\"\n");
            // A bare echo prints the current state ("Echo off"), and "echo on" is not echoed
            // because echo was still off when it ran.
            Assert.Equal("echo one # note\none\ntwo # kept\necho off\nthree\nEcho off\n\necho \"four\"\nfour\nExitCode=0\n", result);
        }

        [Fact]
        public void VariablesComeFromLetThenTheEnvironmentAndOtherwiseStayAsWritten()
        {
            // The variable is set in this process, so the script finds it in the environment when
            // no let has defined it.
            Environment.SetEnvironmentVariable("DORSAZO_TEST", "from-env");
            string result = Window.Run("@echo off\nlet Name = x\necho %name%|%NAME%|%DORSAZO_TEST%|%nosuch%|%DSItem-1%|%DSItem-99999999999%\n");
            // Names ignore case (%name% and %NAME% both give x). Unknown names and DSItem-n stay
            // as written, even with an index too large for an int.
            Assert.Equal("x|x|from-env|%nosuch%|%DSItem-1%|%DSItem-99999999999%\nExitCode=0\n", result);
        }

        [Fact]
        public void AValueThatRefersToItselfOrToOneReferringBackIsPutInOnce()
        {
            // These two values refer to each other, so a plain repeated expansion of them would
            // never end.
            Environment.SetEnvironmentVariable("DORSAZO_A", "a%DORSAZO_B%");
            Environment.SetEnvironmentVariable("DORSAZO_B", "b%DORSAZO_A%");
            string result = Window.Run("@echo off\nlet list = %list%-one\nlet list = %list%-two\n" +
                "if \"%list%\" contains two then echo %list%|[%DORSAZO_A%]\n" +
                "let a = one%a%\nlet s = \"100%%a%\"\nif \"100%%a%\" contains one then echo %s%\n");
            // A variable inside its own value is not expanded again. "let list = %list%-one"
            // leaves %list% as written, and list grows to %list%-one-two. DORSAZO_A gives a, then
            // B's value b%DORSAZO_A%, whose inner reference stays. In "100%%a%" the first % stays
            // and %a% becomes one%a%.
            Assert.Equal("%list%-one-two|[ab%DORSAZO_A%]\n100%one%a%\nExitCode=0\n", result);
        }

        [Fact]
        public void LetComputesArithmeticAndKeepsOtherValuesAsJoinedText()
        {
            // let n = 2 + 3 * 4 gives 14, and then 15. "let %v% = 7" assigns through the name held
            // in v, so n ends as 7. 1/4 gives 0.25. Unquoted words are joined without a space, and
            // (1+2) is kept as text.
            string result = Window.Run("@echo off\nlet n = 2 + 3 * 4\nlet n = %n% + 1\nlet d = 1/4\nlet t = Quarterly Report\n" +
                "let q = \"Quarterly Report\"\nlet p = (1+2)\nlet v = n\nlet %v% = 7\necho %n%|%d%|%t%|%q%|%p%\n");
            Assert.Equal("7|0.25|QuarterlyReport|Quarterly Report|(1+2)\nExitCode=0\n", result);
        }

        /// <summary>
        /// The last case puts "then" on a line of its own, and the condition still controls the
        /// command after it.
        /// </summary>
        [Theory]
        [InlineData("%n% = 5 then", true)]
        [InlineData("%n% > 5 then", false)]
        [InlineData("1 = 2 or not 2 = 3 and \"abc\" = \"ABC\" then", true)]
        [InlineData("\"Budget 2024\" contains Budget then", true)]
        [InlineData("\"Budget 2024\" does not contain Budget then", false)]
        [InlineData("%n% = 5\nthen", true)]
        public void IfRunsTheNextCommandOnlyWhenTheConditionHolds(string condition, bool runs)
        {
            string result = Window.Run("@echo off\nlet n = 5\nif " + condition + " echo yes\necho next\n");
            Assert.Equal((runs ? "yes\n" : "") + "next\nExitCode=0\n", result);
        }

        [Theory]
        [InlineData("", "")]
        [InlineData("resumeonerror on\n", "after\n")]
        public void AnIfConditionNeitherTrueNorFalseIsReportedAndItsCommandSkipped(string resume, string after)
        {
            int code = 0;
            string result = null;
            // ExitCode is read inside With, before the form closes.
            Window.With(form => { result = Window.Run(form, "@echo off\n" + resume + "if 5 = abc then echo bad\necho after\n"); code = Environment.ExitCode; });
            Assert.Contains((resume == "" ? 2 : 3) + ": if 5 = abc then echo bad\nConditional expression did not evaluate to true or false\n" + after, result);
            // "echo bad" appears in the echoed line, so that text is removed before checking that
            // "bad" was never printed.
            Assert.DoesNotContain("bad\n", result.Replace("echo bad\n", ""));
            Assert.Equal(resume == "" ? -101 : -1, code);
        }

        [Fact]
        public void GotoJumpsBackwardAndForwardToLabelsAndNamesAnUnknownLabelsLine()
        {
            // The loop returns to :top until i reaches 3. "goto %where%" expands its label from a
            // variable, and the jump still reaches ":End" despite the case, the @ and the trailing
            // comment.
            string result = Window.Run("@echo off\nlet i = 0\n:top\nlet i = %i% + 1\nif %i% < 3 then goto top\n" +
                "let where = end\ngoto %where%\necho skipped\n@:End # last\necho i=%i%\ngoto nowhere\necho never\n");
            Assert.Equal("i=3\n11: goto nowhere\nGoto: Semantic error: Unknown label at line 11\n", result);
        }

        [Fact]
        public void CommentsAreSkippedWholeOrAtTheEndOfALine()
        {
            // Comments may fill a line, follow indentation, or follow a command or label. "goto
            // here2 # on" must jump to here2, not to a label that includes the comment.
            string result = Window.Run("@echo off\n# a note\n  # an indented note\nlet x = 2 # why\n:here # a label's note\necho %x% # said\ngoto here2 # on\n:here2\n");
            Assert.Equal("2\nExitCode=0\n", result);
        }

        [Theory]
        [InlineData("let", "Syntax error: Let: missing variable name")]
        [InlineData("let x 5", "Syntax error: Let: invalid operator")]
        [InlineData("let x =", "Syntax error: Let: missing value")]
        [InlineData("let x = $y", "Unable to match against any tokens at line 2 position 9 \"$y\"")]
        [InlineData("then echo b", "Then clause without preceding If clause")]
        [InlineData("goto", "Syntax error: Goto: missing label")]
        [InlineData("goto a b", "Syntax error: Goto: excess arguments")]
        [InlineData(":a extra", "Syntax error: Goto labels take no arguments")]
        [InlineData(":a\n:A", "Semantic error: Duplicate Goto label at line 3", 3)]
        [InlineData("bogus", "Syntax error")]
        public void AScriptThatDoesNotParseIsReportedAtItsLineAndNothingRuns(string line, string message, int at = 2)
        {
            int code = 0;
            string result = null;
            // "echo never" comes first, so an output that holds nothing but the error proves the
            // whole script is parsed before any line runs.
            Window.With(form => { result = Window.Run(form, "echo never\n" + line + "\necho never\n"); code = Environment.ExitCode; });
            // at is the script line of the error, counting the leading echo as 1, and
            // line.Split('\n')[at - 2] picks the bad line from the case. For ":a\n:A", at is 3 and
            // the echoed line is :A.
            Assert.Equal(at + ": " + line.Split('\n')[at - 2] + "\n" + message + "\n", result);
            // Parse errors leave exit code 1, unlike the -101 of a failing condition at run time.
            Assert.Equal(1, code);
        }

        [Theory]
        [InlineData("exit 3", 3)]
        [InlineData("exit -2", -2)]
        [InlineData("exit", 0)]
        public void ExitEndsTheRunAndItsCodeIsPrintedAndKept(string exit, int code)
        {
            // after starts at 99, so a run that never set ExitCode would fail the last assertion.
            int after = 99;
            string result = null;
            Window.With(form => { result = Window.Run(form, "@echo off\necho a\n" + exit + "\necho b\n"); after = Environment.ExitCode; });
            // exit with no number gives 0, negative codes pass through, and "echo b" after exit
            // never runs.
            Assert.Equal("a\nExitCode=" + code + "\n", result);
            Assert.Equal(code, after);
        }

        [Fact]
        public void ResumeOnErrorReportsEachFailureAndGoesOnWithAFailedRunAtTheEnd()
        {
            int code = 0;
            string result = null;
            Window.With(form => { result = Window.Run(form, "@echo off\nresumeonerror\nresumeonerror on\nlcd /no/such/dir\necho after\n"); code = Environment.ExitCode; });
            Assert.StartsWith("ResumeOnError off\n4: lcd /no/such/dir\nLCD: Cannot change directory to that place: ", result);
            Assert.EndsWith("\nafter\nExitCode=0\n", result);
            // The pane still ends with ExitCode=0, while Environment.ExitCode is -1 because a
            // command failed.
            Assert.Equal(-1, code);
        }

        [Theory]
        [InlineData("statuscheck", "StatusCheck", "on")]
        [InlineData("errordlg", "ErrorDlg", "off")]
        [InlineData("eventlog", "EventLog", "off")]
        [InlineData("progress", "Progress", "off")]
        [InlineData("prompt", "Prompt", "off")]
        [InlineData("resumeonerror", "ResumeOnError", "off")]
        public void FlagCommandsShowSetAndRefuseTheirFlag(string command, string name, string first)
        {
            string c = command;
            string result = Window.Run($"@echo off\n{c}\n{c} off\n{c}\n{c} on\n{c}\n{c} bogus\n");
            // Only statuscheck starts on.
            Assert.StartsWith($"{name} {first}\n{name} off\n{name} on\n", result);
            // The bad value is refused and ends the output.
            Assert.EndsWith($"7: {c} bogus\nInvalid {name} flag: bogus\n", result);
        }

        [Theory]
        [InlineData("pause 1", null, "Pausing for 1 seconds\nafter\n")]
        [InlineData("pause", "Resume", "Pausing until user Resumes\nafter\n")]
        [InlineData("pause", "Cancel", "Pausing until user Resumes\nExecution Aborted.\n3: pause\nUser abort\n")]
        public void PauseWaitsInItsDialogUntilResumedOrTimedOutAndCancelStops(string pause, string button, string expected)
        {
            string result = null;
            Window.With(form =>
            {
                // The answer is arranged before Run, so the Pause dialog gets this button when it
                // opens, while "pause 1" ends on its own after one second.
                if (button != null) Window.Answer("Pause", button);
                result = Window.Run(form, "@echo off\necho before\n" + pause + "\necho after\n");
            });
            Assert.StartsWith("before\n" + expected, System.Text.RegularExpressions.Regex.Replace(result, @"\d\d:\d\d:\d\d ", ""));
        }

        [Fact]
        public void ClsClearsTheResultPane()
        {
            // cls removes everything shown before it, including the echoed cls itself.
            Assert.Equal("echo b\nb\nExitCode=0\n", Window.Run("echo a\ncls\necho b\n"));
        }

        [Fact]
        public void WriteLogAppendsThePaneToAFileOrOverwritesItWithTruncate()
        {
            string dir = Window.Folder(), log = Path.Combine(dir, "run.log");
            // The file is seeded as UTF-16, the encoding the log is read back with below.
            File.WriteAllText(log, "old\r\n", Encoding.Unicode);
            string result = Window.Run($"@echo off\necho one\nwritelog -truncate {log}\necho two\nwritelog -q {log}\n");
            // With -truncate, "old" is replaced by the pane so far, "one". Writelog then prints
            // its own message line, "two" follows, and the -q writelog appends the whole pane
            // again, with CRLF line ends.
            Assert.Equal("one\r\none\r\nLog written to: " + log + "\r\ntwo\r\n", File.ReadAllText(log, Encoding.Unicode));
            // -q hides only the second writelog's own message.
            Assert.Equal("one\nLog written to: " + log + "\ntwo\nExitCode=0\n", result);
        }

        [Fact]
        public void WriteLogFailureIsShownInAMessageBoxAndReported()
        {
            string dir = Window.Folder(), result = null;
            Window.With(form => { Window.Answer("WriteLog failure", "OK"); result = Window.Run(form, "@echo off\nwritelog " + dir + "\n"); });
            Assert.StartsWith("2: writelog " + dir + "\nWriteLog: ", result);
        }

        [Fact]
        public void SetParamAndGetParamKeepTheLocalSettings()
        {
            string result = Window.Run("@echo off\nsetparam uploadclashprompt 0\nsetparam DownloadClashPrompt 0\nsetparam uploadasnewdoc 1\n" +
                "setparam -q cacheexpireminutes 60\ngetparam uploadclashprompt\ngetparam DownloadClashPrompt\ngetparam uploadasnewdoc\n" +
                "getparam -q cacheexpireminutes\necho %DSParam%\ngetparam error\ngetparam status\ngetparam handlelist\n");
            // setparam prints name=value with the name's case as typed unless -q is given.
            // getparam prints only the value, and with -q it prints nothing but still sets
            // %DSParam% to 60. error, status and handlelist read 0 here.
            Assert.Equal("uploadclashprompt=0\nDownloadClashPrompt=0\nuploadasnewdoc=1\n0\n0\n1\n60\n0\n0\n0\nExitCode=0\n", result);
        }

        [Theory]
        [InlineData("setparam uploadclashprompt 2", "SetParam uploadclashprompt: value must be only 0 or 1")]
        [InlineData("setparam cacheexpireminutes 1441", "SetParam cacheexpireminutes: value must be between 0 and 1440 minutes (inclusive)")]
        [InlineData("setparam cacheexpireminutes x", "SetParam cacheexpireminutes: Input string was not in a correct format.")]
        [InlineData("setparam localtime 1", "SetParam: cannot set localtime")]
        [InlineData("setparam proxy x", "SetParam proxy: not supported")]
        [InlineData("getparam localtime", "localtime is not set (not logged in)")]
        [InlineData("getparam auth", "authentication cookie is not set (not logged in)")]
        public void SetParamAndGetParamRefuseWhatTheyCannotDo(string command, string message)
        {
            Assert.EndsWith("2: " + command + "\n" + message + "\n", Window.Run("@echo off\n" + command + "\n"));
        }

        [Fact]
        public void GetParamPcTimeGivesTheLocalClock()
        {
            string result = Window.Run("@echo off\ngetparam pctime\n");
            // The local clock is printed as three-letter day and month names, then a two-digit
            // day, the year and the time.
            Assert.Matches(@"^\w{3}, \w{3} \d\d \d{4} \d\d:\d\d:\d\d\nExitCode=0\n$", result);
        }

        [Fact]
        public void ExecRunsAProgramWithItsArgumentsAndKeepsItsExitCode()
        {
            // The tool exits with code 4.
            string dir = Window.Folder(), tool = Window.Recorder(dir, 4);
            string result = Window.Run($"@let w = x\nexec {tool} one \"two words\" %w%\n@echo %DSStatus% %DSError% %DSCommand%\n");
            Assert.Equal(new[] { "one two words x" }, Window.Recorded(dir));
            // The arguments, including the quoted words and the expanded %w%, reach the program.
            // DSStatus holds the process exit code, DSError stays 0, DSCommand names Exec, and the
            // run itself still ends with 0.
            Assert.Matches($"^exec .*\n\\d\\d:\\d\\d:\\d\\d Launched process: {tool} one \"two words\" x\n\\d\\d:\\d\\d:\\d\\d Process exit code: 4\n4 0 Exec\nExitCode=0\n$", result);
        }

        [Fact]
        public void ExecAsyncGoesOnWithoutWaiting()
        {
            string dir = Window.Folder(), tool = Window.Recorder(dir, 0, 3);
            var started = DateTime.Now;
            string result = Window.Run($"@echo off\nexec -async -q {tool} done\necho went on\n");
            // With -async, the script ends before three seconds pass, so exec did not wait for the
            // program.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(3));
            Assert.Equal("went on\nExitCode=0\n", result);
            Assert.Equal(new[] { "done" }, Window.Recorded(dir));
        }

        [Theory]
        [InlineData("exec dorsazo-no-such-tool", "Error: Exec: no file found for command: dorsazo-no-such-tool")]
        [InlineData("exec /no/such/tool", "Error: Exec: file not found for command: /no/such/tool")]
        [InlineData("exec sh -c 'exit 3'", "Syntax error: Exec: do not understand option: -c")]
        [InlineData("exec # nothing", "Syntax error: Exec: missing command")]
        public void ExecRefusesWhatItCannotRun(string command, string message)
        {
            Assert.EndsWith("2: " + command + "\n" + message + "\n", Window.Run("@echo off\n" + command + "\n"));
        }

        [Fact]
        public void LcdChangesTheLocalFolderThatLdirListsAndTheStatusBarShows()
        {
            string dir = Window.Folder(), result = null, shown = null;
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "12345");
            File.WriteAllText(Path.Combine(dir, "b.log"), "1");
            File.WriteAllText(Path.Combine(dir, ".hidden"), "1");
            Window.With(form =>
            {
                // lcd into sub and back with .. leaves the current folder at dir, which the status
                // bar label must then show.
                result = Window.Run(form, $"@echo off\nlcd {dir}\\sub\nlcd ..\nldir\nldir *.txt\nldir {dir}\nldir none*\n");
                shown = Window.Field<ToolStripStatusLabel>(form, "ToolStripDirectory").Text;
            });
            Assert.Equal(dir, shown);
            string row = @"\d\d/\d\d/\d{4}  \d\d:\d\d [AP]M ";
            // The full listing may give its three entries in any order, which the {3} alternation
            // allows. .hidden is neither listed nor counted, so 2 files of 5 and 1 bytes total 6
            // bytes.
            string all = $"Directory of {dir}\n\n((({row}   <DIR>          sub|{row}                5 a.txt|{row}                1 b.log)\n){{3}})" +
                "               2 File\\(s\\)              6 bytes\n               1 Dir\\(s\\)\n\n";
            // "ldir *.txt" lists only a.txt, "ldir dir" repeats the full listing, and "none*"
            // gives File Not Found.
            Assert.Matches($"^{all}Directory of {dir}\n\n{row}                5 a.txt\n               1 File\\(s\\)              5 bytes\n" +
                $"               0 Dir\\(s\\)\n\n{all}Directory of {dir}\n\nFile Not Found\n\nExitCode=0\n$", result);
        }

        [Theory]
        [InlineData("lcd /no/such/dir", "LCD: Cannot change directory to that place: ")]
        [InlineData("lcd # nowhere", "Syntax error: LCD: missing directory value")]
        [InlineData("ldir /no/such/dir", "LDir : ")]
        [InlineData("ldir a b", "Syntax error: LDir: excess arguments")]
        public void LcdAndLdirReportAFolderTheyCannotUse(string command, string message)
        {
            // Only the numbered line and the start of each message are checked.
            Assert.Contains("2: " + command + "\n" + message, Window.Run("@echo off\n" + command + "\n"));
        }

        [Fact]
        public void LopenOpensALocalFileWithTheProgramRegisteredForItsType()
        {
            string dir = Window.Folder(), file = Path.Combine(dir, "notes.dorsazo7"), result = null;
            File.WriteAllText(file, "x");
            // The made-up extension is mapped to a recording program while the script runs, so the
            // launch can be read back as the full path of the file named relative to the lcd
            // folder.
            Window.Associate(".dorsazo7", Window.Recorder(dir), () => result = Window.Run($"@echo off\nlcd {dir}\nlopen notes.dorsazo7\necho %DSCommand%\nlopen missing.dorsazo7\n"));
            Assert.Equal(new[] { file }, Window.Recorded(dir));
            Assert.Equal($"LOpen\n5: lopen missing.dorsazo7\nLOpen: Cannot find file: {dir}/missing.dorsazo7\n", result);
        }

        [Theory]
        [InlineData("help put", "#nameddest=put")]
        [InlineData("help", "")]
        [InlineData("echo -help", "#nameddest=echo")]
        [InlineData("exec -help", "#nameddest=exec")]
        [InlineData("exit -?", "#nameddest=exit")]
        [InlineData("getparam -h", "#nameddest=getparam")]
        [InlineData("setparam -help", "#nameddest=setparam")]
        [InlineData("goto -help", "#nameddest=goto")]
        [InlineData("if -help then echo", "#nameddest=if-then")]
        [InlineData("lcd -help", "#nameddest=lcd")]
        [InlineData("ldir -help", "#nameddest=ldir")]
        [InlineData("lopen -help", "#nameddest=lopen")]
        [InlineData("pause -help", "#nameddest=pause")]
        [InlineData("cls -help", "#nameddest=cls")]
        [InlineData("writelog -help", "#nameddest=writelog")]
        [InlineData("help -help", "#nameddest=help")]
        [InlineData("put -help", "#nameddest=put")]
        [InlineData("del -help", "#nameddest=delete")]
        [InlineData("logon -help", "#nameddest=login")]
        public void HelpOpensTheManualAtTheSectionAndStopsTheScript(string command, string section)
        {
            string dir = Window.Folder(), result = null;
            // BrowserCommand is pointed at a recording program, so the manual's launch can be read
            // back.
            Window.With(form => { global::DorsaZo.DorsaZo.BrowserCommand = Window.Recorder(dir); result = Window.Run(form, "echo no\n" + command + "\n"); });
            Assert.Equal("2: " + command + "\nParsing stopped by 'help' request\n", result);
            // The manual opens at LocalManual's file URI plus the section, with no section for a
            // bare help. del maps to delete, logon to login, and if to if-then.
            Assert.Equal(new[] { new Uri(global::DorsaZo.DorsaZo.LocalManual).AbsoluteUri + section }, Window.Recorded(dir));
        }
    }
}
