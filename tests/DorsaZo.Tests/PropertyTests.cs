using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocServer;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>getprops, setprops, removeprops and search, run in the window against the stand-in server.</summary>
    public class PropertyTests : IClassFixture<DocServerFixture>
    {
        /// <summary>
        /// One fixture serves every test in the class through IClassFixture, so objects made by one
        /// test stay in the store for the others. The search tests therefore cd into a collection
        /// of their own and expect only its contents as hits.
        /// </summary>
        readonly DocServerFixture fixture;
        readonly Store store;
        /// <summary>
        /// store comes from fixture.Server.Store, so the helpers and the assertions work on the
        /// same objects that the server reads and writes.
        /// </summary>
        public PropertyTests(DocServerFixture fixture) { this.fixture = fixture; store = fixture.Server.Store; }

        /// <summary>Runs the script after a quiet login with echo off (so its first line is line 3); times of day that start a line are dropped.</summary>
        internal static string Run(DocServerFixture fixture, string script) =>
            Regex.Replace(Window.Run("@echo off\n" + fixture.Login.Replace("login ", "login -q ") + script), @"(?m)^\d\d:\d\d:\d\d ", "");

        /// <summary>
        /// Makes a Collection owned by store.Admin and links it under store.Root. A caller that
        /// wants it elsewhere unlinks and relinks it, as the search theory does with "Sub".
        /// </summary>
        internal static Obj Folder(Store store, string title)
        {
            var c = store.New("Collection", store.Admin);
            c.Title = title;
            Store.Link(c, store.Root);
            return c;
        }

        /// <summary>
        /// Makes a File owned by admin under parent and gives it a first version holding the UTF-8
        /// bytes of text, so its size is that byte count ("hello" gives 5). Names ending in .txt
        /// get text/plain and every other name gets application/pdf. The null argument takes the
        /// place of the version comment, which the later AddVersion call fills with "second draft".
        /// </summary>
        internal static Obj Doc(Store store, Obj parent, string title, string file, string text)
        {
            var d = store.New("File", store.Admin);
            d.Title = title;
            Store.Link(d, parent);
            store.AddVersion(d, Encoding.UTF8.GetBytes(text), file, file.EndsWith(".txt") ? "text/plain" : "application/pdf", null, store.Admin);
            return d;
        }

        [Fact]
        public void GetPropsShowsTheNamedPropertiesKeepsThemAsVariablesAndPublishesTheObject()
        {
            var d = Doc(store, store.Root, "Budget 2024", "budget.txt", "hello");
            d.P["summary"] = "money";
            d.P["keywords"] = "a,b";
            // Without -q, getprops prints handle= first and then each property in the order asked.
            // The echo then shows that DSHandle holds the numeric Id, DSObject holds the handle
            // string, and each named property became a script variable.
            string result = Run(fixture, $"getprops {d.Handle} title summary keywords size\necho %DSHandle%|%DSObject%|%title%|%size%\n");
            Assert.Equal($"handle={d.Handle}\ntitle=Budget 2024\nsummary=money\nkeywords=a,b\nsize=5\n{d.Id}|{d.Handle}|Budget 2024|5\nExitCode=0\n", result);
        }

        [Fact]
        public void GetPropsAllShowsEveryPropertyTheClassHasAndDropsTheVariablesOfTheCallBefore()
        {
            var d = Doc(store, store.Root, "Notes", "notes.txt", "x");
            d.P["keywords"] = "k";
            var u = store.New("User", store.Admin);
            u.P["username"] = "pat" + u.Id; u.P["password"] = "pw"; u.P["email"] = "pat@example.com"; u.Title = "Pat Lee";
            // The first getprops uses -q, so it prints nothing and only sets %keywords%. The
            // second getprops uses -all, and it must drop the variables of the earlier call. That
            // is why %keywords% is left as written in the last echo.
            string result = Run(fixture, $"getprops -q {d.Handle} keywords\necho %keywords%\ngetprops -all {u.Handle}\necho %keywords%|%DSObject%|%email%\n");
            Assert.StartsWith("k\n", result);
            // owner.handle is User-1 because New was given store.Admin. The order of properties
            // under -all is not checked, only that each one appears as a whole line.
            foreach (string line in new[] { "title=Pat Lee", "username=pat" + u.Id, "email=pat@example.com", "owner.handle=User-1", "handle=" + u.Handle })
                Assert.Contains("\n" + line + "\n", result);
            // The password must not appear even under -all.
            Assert.DoesNotContain("password", result);
            Assert.EndsWith($"\n%keywords%|{u.Handle}|pat@example.com\nExitCode=0\n", result);
        }

        [Fact]
        public void GetPropsOfAVersionPublishesTheVersionAndReadsItsComment()
        {
            var d = Doc(store, store.Root, "Plan", "plan.txt", "one");
            var v = store.AddVersion(d, Encoding.UTF8.GetBytes("two"), "plan.txt", "text/plain", "second draft", store.Admin);
            // A handle followed by /2 names the second version. DSObject then holds the version's
            // own handle, and revision_comments holds the comment given to AddVersion, while title
            // still reads Plan.
            string result = Run(fixture, $"getprops -q {d.Handle}/2 title\necho %DSObject%|%revision_comments%|%title%\n");
            Assert.Equal($"{v.Handle}|second draft|Plan\nExitCode=0\n", result);
        }

        [Fact]
        public void SetPropsWritesEachPropertyWithDatesInUtcAndKeepsTheValuesAsVariables()
        {
            var d = Doc(store, store.Root, "Budget", "budget.txt", "x");
            // The expected stored value is the typed local time converted to UTC in ISO form with
            // a Z, so the test holds in any time zone. In a zone at UTC+1, for example, 10:00
            // becomes 2030-01-02T09:00:00Z.
            string when = "2030-01-02 10:00", utc = DateTime.Parse(when).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            // Values containing spaces are double-quoted, and keywords=a,b keeps its comma inside
            // one value.
            string result = Run(fixture, $"setprops {d.Handle} \"summary=new text\" keywords=a,b \"title=Budget 2025\" \"expiration_date={when}\"\n" +
                "echo %DSHandle%|%DSObject%|%summary%|%displayname%|%expiration_date%\n");
            // Setting title also sets displayname, and the echoed expiration_date is the UTC form
            // that was sent, not the text that was typed.
            Assert.Equal($"{d.Id}|{d.Handle}|new text|Budget 2025|{utc}\nExitCode=0\n", result);
            Assert.Equal(("new text", "a,b", "Budget 2025", utc), (d.Get("summary"), d.Get("keywords"), d.Title, d.Get("expiration_date")));
        }

        [Fact]
        public void SetPropsSendsCharactersBeyondAscii()
        {
            var d = Doc(store, store.Root, "Plain", "plain.txt", "x");
            // A successful setprops prints nothing, so only the exit line remains.
            Assert.Equal("ExitCode=0\n", Run(fixture, $"setprops {d.Handle} \"title=Café Ünïcode\" \"summary=Grüße – 東京\"\n"));
            // Reading the values back from the Store shows that the accented letters, the en dash
            // and the CJK characters arrived unchanged.
            Assert.Equal(("Café Ünïcode", "Grüße – 東京"), (d.Title, d.Get("summary")));
        }

        [Fact]
        public void SetPropsSendsAndGetPropsShowsADateInItsOwnFormUnderANorwegianRegionalSetting()
        {
            var d = Doc(store, store.Root, "Dated", "dated.txt", "x");
            // The expected value is built before the culture changes and with InvariantCulture, so
            // it uses colons.
            string utc = DateTime.Parse("2030-01-02T10:00").ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("nb-NO");   // its time separator is "."
            // Under nb-NO, setprops must still parse the typed date, and getprops must still print
            // the invariant ISO form with colons.
            try { Assert.Equal($"handle={d.Handle}\nexpiration_date={utc}\nExitCode=0\n", Run(fixture, $"setprops {d.Handle} expiration_date=2030-01-02T10:00\ngetprops {d.Handle} expiration_date\n")); }
            finally { CultureInfo.DefaultThreadCurrentCulture = null; }
            // After the culture is reset, the store holds that same UTC string.
            Assert.Equal(utc, d.Get("expiration_date"));
        }

        [Fact]
        public void RemovePropsClearsEachPropertyAndItsVariable()
        {
            var d = Doc(store, store.Root, "Old", "old.txt", "x");
            d.P["keywords"] = "k";
            // summary is set through setprops first so that it also exists as a script variable.
            // removeprops must clear that variable, which is why %summary% is echoed as written
            // while DSObject still holds the handle.
            string result = Run(fixture, $"setprops {d.Handle} summary=s\nremoveprops {d.Handle} keywords summary\necho %summary%|%DSObject%\n");
            Assert.Equal($"Removed keywords, summary from {d.Handle}\n%summary%|{d.Handle}\nExitCode=0\n", result);
            Assert.Null(d.Get("keywords"));
            Assert.Null(d.Get("summary"));
        }

        /// <summary>
        /// The cases cover an unknown property, an unknown object or class, a stray or missing '=',
        /// properties that cannot be changed, and server refusals whose HTTP status text is passed
        /// into the message.
        /// </summary>
        [Theory]
        [InlineData("getprops {0} title nosuch", "GetProps: Not a recognized property: File.nosuch")]
        [InlineData("getprops File-999", "GetProps: HTTP NotFound: Not Found")]
        [InlineData("getprops Nothing-1", "GetProps: Not a recognized object class: Nothing-1")]
        [InlineData("getprops {0} title=x", "Syntax error: GetProps: argument has '='; should be only the property name")]
        [InlineData("setprops {0} summary=x nosuch=1", "SetProps: Not a recognized property: File.nosuch")]
        [InlineData("setprops {0} summary=x entityowner=User-1", "SetProps: entityowner property cannot be changed")]
        [InlineData("setprops {0} title=", "Could not set displayname: HTTP/1.1 409 Conflict")]
        [InlineData("setprops {0} summary", "Syntax error: SetProps: property missing '='; should be: propName=propValue")]
        [InlineData("removeprops {0} summary owner", "RemoveProps: owner property cannot be changed")]
        [InlineData("removeprops {0} size", "RemoveProps: Could not set getcontentlength: HTTP/1.1 403 Forbidden")]
        [InlineData("removeprops {0} summary=", "Syntax error: RemoveProps: argument has '='; should be only the property name")]
        [InlineData("search Budget Report", "Syntax error: Search: property missing '='; should be: propName=propValue[,propValue ...]")]
        [InlineData("search page=2", "Syntax error: Search: Option not supported: page=2")]
        [InlineData("search -x Budget", "Syntax error: Search: Do not understand option -x")]
        public void PropertyCommandsRefuseWhatTheirCodeChecksAndChangeNothing(string line, string message)
        {
            var d = Doc(store, store.Root, "Kept", "kept.txt", "x");
            d.P["summary"] = "kept";
            // {0} in a case becomes this document's handle.
            line = string.Format(line, d.Handle);
            // The expected output is the failing line, echoed with its number (3, after Run's two
            // prefix lines), then the message. There is no "never" and no ExitCode line, so a
            // refused command stops the script.
            Assert.Equal("3: " + line + "\n" + message + "\n", Run(fixture, line + "\necho never\n"));
            // Title and summary still hold their earlier values, so a command such as setprops
            // with summary=x nosuch=1 does not apply even its valid first part.
            Assert.Equal(("Kept", "kept"), (d.Title, d.Get("summary")));
        }

        [Fact]
        public void SearchListsEachHitWithItsDetailsAndKeepsTheHits()
        {
            var c = Folder(store, "Listing");
            var a = Doc(store, c, "Budget 2024", "budget.txt", "hello budget");
            a.P["summary"] = "money";
            // 2048 bytes so that the size shows as 2KB, while the 12 bytes of "hello budget" show
            // as 12B.
            var b = Doc(store, c, "Budget draft", "draft.pdf", new string('x', 2048));
            // Only the locked hit gets the "Locked: Yes" and "Locked by" lines.
            b.LockOwner = store.Admin;
            // Report does not match Budget, so it must be left out of the listing.
            Doc(store, c, "Report", "report.txt", "x");
            // Dates are shown in local time as M/d/yyyy HH:mm:ss, and they are built the same way
            // here so the expected text matches in any zone.
            string Dates(Obj o) => "created " + o.Created.ToLocalTime().ToString("M/d/yyyy HH:mm:ss") + ", modified " + o.Modified.ToLocalTime().ToString("M/d/yyyy HH:mm:ss");
            // After search, the echo reads DSHandle, DSSearchHitCount and the first two
            // DSSearchHit-n variables.
            string result = Run(fixture, $"cd {c.Handle}\nsearch Budget\necho %DSHandle%|%DSSearchHitCount%|%DSSearchHit-1%|%DSSearchHit-2%\n");
            // Each hit shows a header with its size and dates, then indented details. The Summary
            // line appears even when it is empty, and a final lowercase title line repeats the
            // title.
            Assert.Equal("Search result: 2 hits\n\n" +
                $"{a.Handle} (12B, {Dates(a)})\n Title: Budget 2024\n Summary: money\n Owner: admin (User-1)\n Filename: budget.txt\n Locked: No\n MIME type: text/plain\n title: Budget 2024\n" +
                $"{b.Handle} (2KB, {Dates(b)})\n Title: Budget draft\n Summary: \n Owner: admin (User-1)\n Filename: draft.pdf\n Locked: Yes\n Locked by: admin (User-1)\n MIME type: application/pdf\n title: Budget draft\n" +
                $"2|2|{a.Handle}|{b.Handle}\nExitCode=0\n", result);
        }

        /// <summary>In a new collection: a "Budget 2024" (max_versions 3), b "Report Q1" (max_versions 7, expiring mid-2030), c the collection "Sub".</summary>
        [Theory]
        [InlineData("max_versions=3,7", "ab")]
        [InlineData("max_versions!=3", "b")]
        [InlineData("max_versions<>3", "b")]
        [InlineData("max_versions<7", "a")]
        [InlineData("max_versions<=7", "ab")]
        [InlineData("max_versions>3", "b")]
        [InlineData("max_versions>=7", "b")]
        [InlineData("title!=Budget,Report", "")]
        [InlineData("expiration_date<2031-01-01", "b")]
        [InlineData("created>2000-01-01 file=q1", "b")]
        [InlineData("entity=Collection title=Sub", "c")]
        [InlineData("entity=File,Collection title=* max_hits=2", "ab")]
        [InlineData("contains=hello owner=admin", "a")]
        [InlineData("nothing", "")]
        public void SearchFindsWhatEachComparisonAndModifierSelects(string search, string hits)
        {
            // A list such as 3,7 matches either value, and != and <> both exclude 3.
            // title!=Budget,Report excludes both titles, and max_hits=2 cuts the three title=*
            // hits down to two.
            var c = Folder(store, "Search");
            var a = Doc(store, c, "Budget 2024", "budget.txt", "hello budget");
            var b = Doc(store, c, "Report Q1", "q1.pdf", "x");
            // Folder puts Sub under the root, so it is moved into this test's collection, where
            // only the entity=Collection searches find it.
            var sub = Folder(store, "Sub");
            Store.Unlink(sub, store.Root);
            Store.Link(sub, c);
            a.P["max_versions"] = "3";
            b.P["max_versions"] = "7";
            b.P["expiration_date"] = "2030-06-01T12:00:00Z";
            // Hit(i) turns the i-th letter of hits into that object's handle. Past the end it
            // gives the variable's own text, because fewer hits leave DSSearchHit-n unset. For
            // example, hits "b" expects b's handle and then %DSSearchHit-2%.
            string Hit(int i) => i < hits.Length ? (hits[i] == 'a' ? a : hits[i] == 'b' ? b : sub).Handle : $"%DSSearchHit-{i + 1}%";
            string result = Run(fixture, $"cd {c.Handle}\nsearch -q {search}\necho %DSHandle%|%DSSearchHit-1%|%DSSearchHit-2%\n");
            // -q hides the listing, so DSHandle is expected to equal the number of hits.
            Assert.Equal($"{hits.Length}|{Hit(0)}|{Hit(1)}\nExitCode=0\n", result);
        }

        [Fact]
        public void SearchSendsAnRfc1123DateInEnglishUnderAGermanRegionalSetting()
        {
            var c = Folder(store, "Dated");
            var a = Doc(store, c, "Minutes", "minutes.txt", "x");
            // Modified is set in UTC, most of a day before the bound, so the comparison with the
            // local 10:00 bound holds in any time zone.
            a.Modified = new DateTime(2030, 12, 2, 12, 0, 0, DateTimeKind.Utc);
            // de-DE names days and months in German. The single expected hit shows that search
            // still sends a date the server reads, as the test name says, in English RFC 1123
            // form.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try { Assert.Equal($"1|{a.Handle}\nExitCode=0\n", Run(fixture, $"cd {c.Handle}\nsearch -q modified<2030-12-03T10:00\necho %DSHandle%|%DSSearchHit-1%\n")); }
            finally { CultureInfo.DefaultThreadCurrentCulture = null; }
        }
    }
}
