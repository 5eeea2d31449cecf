/*
 * Tests the script interpreter's session commands (logon and logoff, password prompts, weblogin,
 * getparam and setparam, getschema, and mapserver with switchto) against a document server fixture
 * that the whole class shares. Each test builds a script string and runs it in the real main
 * window through Window.Run, then checks the text of the result pane. Carriage returns are
 * stripped before comparing across lines, so the expected text can use "\n" alone.
 */
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DorsaZo.Tests
{
    public class SessionTests : IClassFixture<DocServerFixture>
    {
        readonly DocServerFixture fixture;
        readonly string url;
        /// <summary>
        /// The base URL is kept because almost every script starts by logging in to it.
        /// </summary>
        public SessionTests(DocServerFixture fixture) { this.fixture = fixture; url = fixture.Server.BaseUrl; }

        [Fact]
        public void LoginReadsTheSessionValuesAndLogoutEndsIt()
        {
            // The test fills these inside the UI thread's callback and asserts on them only after
            // With has returned.
            string result = null;
            bool online = false, offline = false;
            Window.With(form =>
            {
                // A first run on this account: the status values' registry key does not exist yet.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrefen\DocuShare Client\DsAxess", false);
                result = Window.Run(form, "logon " + url + " admin secret\n@echo off\ngetparam Server\ngetparam hostname\ngetparam port\n"
                    + "getparam userid\ngetparam username\ngetparam handle\ngetparam serverreadonly\ngetparam timeoffset\n"
                    + "echo handle=%DSHandle% object=%DSObject% status=%DSStatus%\n");
                // The status label is read while the form still exists; With disposes the form
                // afterwards.
                online = Window.Field<ToolStripStatusLabel>(form, "ToolStripStatusOnline").Available;
                // The second run's pane text is appended, so the checks below cover both runs.
                result += Window.Run(form, "logoff\ngetparam username\n");
                offline = Window.Field<ToolStripStatusLabel>(form, "ToolStripStatusOffline").Available;
            });
            Assert.Contains("User-1 logged in", result);
            Assert.Contains(url + "\n127.0.0.1\n" + fixture.Server.Port + "\n1\nadmin\n1\n0\n0\nhandle=1 object=User-1 status=0\nExitCode=0", result.Replace("\r", ""));
            Assert.True(online);
            Assert.True(offline);
            // ServicePointManager.SecurityProtocol is process-wide, so this checks that logging in
            // left SSL 3 off for the whole process.
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
            Assert.Contains("username is not set (not logged in)", result);
        }

        [Theory]
        [InlineData("OK", "User-1 logged in")]
        [InlineData("Cancel", "User abort")]
        public void LoginWithoutAPasswordAsksForItInTheLoginForm(string button, string expected)
        {
            string result = null;
            Window.With(form =>
            {
                // The answer is queued before Run because the login form opens while the Run click
                // is still being handled, and only the polling timer started beforehand can answer
                // it.
                Window.Answer<LoginForm>(login =>
                {
                    // The form comes filled in from the command's URL and username. Only the
                    // missing password is typed.
                    Assert.Equal(url, login.TextURL.Text);
                    Assert.Equal("admin", login.TextUsername.Text);
                    login.TextPassword.Text = "secret";
                    Window.Click(login, button);
                });
                result = Window.Run(form, "login " + url + " admin\necho after\n");
            });
            Assert.Contains(expected, result);
            // With Cancel the run ends at the login line. Neither the echoed "echo after" nor its
            // output appears, and both contain "after\n".
            Assert.Equal(button == "OK", result.Contains("after\n"));
        }

        [Fact]
        public void AWrongPasswordIsRefusedWithTheServersAnswer()
        {
            // A wrong password must not count as a login and must not end the run with exit code
            // 0.
            string result = Window.Run("login " + url + " admin wrong\n");
            Assert.Contains("Could not login to DocuShare: ", result);
            Assert.DoesNotContain("logged in\n", result);
            Assert.DoesNotContain("ExitCode=0", result);
        }

        [Fact]
        public void LoginSendsCharactersBeyondAscii()
        {
            // A new user owned by the store's admin is given a non-ASCII name and password. The
            // login succeeds only if both characters reach the server unchanged.
            var user = fixture.Server.Store.New("User", fixture.Server.Store.Admin);
            user.P["username"] = "josé";
            user.P["password"] = "pässwörd";
            Assert.Contains(user.Handle + " logged in", Window.Run("login " + url + " josé pässwörd\n"));
        }

        [Fact]
        public void WebLoginPassesTheHttpAuthenticationInFrontOfTheServer()
        {
            // This server sits behind HTTP authentication for "web"/"webpw" and has its own user
            // "ann"/"pw".
            using (var guarded = new DocServer.Server(DocServer.Server.FreePort(), "ann", "pw", "web", "webpw"))
            {
                guarded.Start();
                // "resumeonerror on" lets the run go past the first weblogin, which uses the wrong
                // web password. It is then turned off so that any failure of the second weblogin
                // ends the run.
                string result = Window.Run("setparam server " + guarded.BaseUrl + "\nresumeonerror on\nweblogin web wrong ann pw\n"
                    + "resumeonerror off\nweblogin web webpw ann pw\ngetschema File\ngetparam username\n");
                Assert.Contains("Could not login to DocuShare", result);
                Assert.Contains("logged in", result);
                Assert.Contains("Class-0.Name: File", result);
                Assert.Contains("getparam username\nann\nExitCode=0", result.Replace("\r", ""));
            }
        }

        [Fact]
        public void SetParamChangesTheSessionsValues()
        {
            // "setparam auth stale" echoes "auth=stale". After that the session's getschema fails
            // with a "GetSchema: " message and lists no class, and resumeonerror keeps the script
            // going.
            string result = Window.Run(fixture.Login + "@echo off\nsetparam txpacket 4096\nsetparam txtimeout 30\ngetparam txpacket\ngetparam txtimeout\n"
                + "setparam auth stale\ngetparam auth\nresumeonerror on\ngetschema\nresumeonerror off\nsetparam server http://127.0.0.1:1/\n");
            Assert.Contains("4096\n", result.Replace("\r", ""));
            Assert.Contains("30\nauth=stale\nstale\n", result.Replace("\r", ""));
            Assert.Contains("GetSchema: ", result);
            Assert.DoesNotContain("Class-0.Name", result);
        }

        [Fact]
        public void GetSchemaListsEveryClassOrOneAndRefusesAnUnknownClass()
        {
            // "getschema group" lists only that class, numbered Class-0, as "Group". Unknown names
            // are refused, and the error shows "v_document" as "v_Document".
            string result = Window.Run(fixture.Login + "getschema\nupdateschema\nclearcache\ngetschema group\nresumeonerror on\ngetschema Nothing\ngetschema v_document\n");
            Assert.Contains("Class-0.Name: Collection", result);
            Assert.Contains("Class-6.Name: Group", result);
            Assert.Contains("Class-0.Name: Group", result);
            Assert.Contains("GetSchema: No such class: Nothing", result);
            Assert.Contains("GetSchema: No such class: v_Document", result);
        }

        [Fact]
        public void GetSchemaShowsAPropertyWithoutLabelOrTypeAsEmpty()
        {
            // Schema is a static table shared by every server. The finally block removes the added
            // Memo class so that no other test sees it.
            DocServer.Store.Schema["Memo"] = new[] { "Memo", "", "note" };
            try
            {
                string result = Window.Run(fixture.Login + "getschema Memo\n").Replace("\r", "");
                Assert.Contains("Memo.note.Label: \nMemo.note.Type: \nMemo.note.Help: \n", result);
            }
            finally { DocServer.Store.Schema.Remove("Memo"); }
        }

        [Fact]
        public void SwitchToMovesBetweenTwoLoginsAndTheNamesThatMapServerGives()
        {
            using (var second = new DocServer.Server(DocServer.Server.FreePort(), "bob", "pw"))
            {
                second.Start();
                // After the second login, "beta" is mapped to the current context, bob on the
                // second server. Switching then selects the fixture's login and then beta, and
                // each switch is followed by a port read. Once beta is unmapped, resumeonerror
                // lets both later beta commands report their failure.
                string result = Window.Run(fixture.Login + "login " + second.BaseUrl + " bob pw\nmapserver beta\nmapserver alpha admin\n"
                    + "mapserver -list\n@echo off\nswitchto 127.0.0.1 admin\ngetparam port\nswitchto beta\ngetparam port\n"
                    + "unmapserver beta bob\nresumeonerror on\nswitchto beta\nunmapserver beta bob\n");
                result = result.Replace("\r", "");
                // " +" accepts any padding between the list's columns.
                Assert.Matches(@"beta +bob +" + second.BaseUrl, result);
                Assert.Matches(@"alpha +admin +" + second.BaseUrl, result);
                Assert.Contains(fixture.Server.Port + "\n", result);
                Assert.Contains("User: bob (User-1)\n" + second.Port + "\n", result);
                Assert.Contains("SwitchTo: no context found which matches beta", result);
                Assert.Contains("UnMapServer: no context found which matches beta/bob", result);
            }
        }
    }
}
