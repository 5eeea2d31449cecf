/*
 * Exercises the collection and document commands by running scripts in the window, logged in to
 * the fixture's server, and comparing the printed text and the server's Store afterwards. Fixtures
 * are built straight in the Store through Folder and Doc, and local files through LocalFiles, so
 * each test begins with objects whose handles it knows. Run logs in quietly and strips the time
 * stamps at line starts, so expected strings need only handles, titles and dates taken from the
 * objects. The Store is shared by every test in the class, so each test makes its own top
 * collection and never relies on what else the store holds. Tests needing dialogs, a regional
 * setting or launched programs drive the window themselves through Window.With, Window.Answer and
 * Window.Associate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DocServer;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>The collection and document commands, each run through the real window against the stand-in server.</summary>
    public class DocumentTests : IClassFixture<DocServerFixture>
    {
        readonly DocServerFixture fixture;
        /// <summary>
        /// Read through the fixture each time, so the property always gives the running server's
        /// Store.
        /// </summary>
        Store Store => fixture.Server.Store;
        public DocumentTests(DocServerFixture fixture) { this.fixture = fixture; }

        /// <summary>Runs the script after a quiet login (the script's first line is line 3), without the output's time stamps.</summary>
        string Run(string script) =>
            Regex.Replace(Window.Run("@echo off\nlogin -q " + fixture.Login.Substring(6) + script), @"(?m)^\d\d:\d\d:\d\d ", "");

        /// <summary>A new collection in parent, else at the top, made on the server directly.</summary>
        Obj Folder(string title, Obj parent = null)
        {
            var c = Store.New("Collection", Store.Admin);
            c.Title = title;
            // Without a parent the collection is linked to nothing, which is how the cd tests get
            // an orphan.
            if (parent != null) Store.Link(c, parent);
            return c;
        }

        /// <summary>A new document in parent with one version per content, each named file and commented vN.</summary>
        Obj Doc(Obj parent, string title, string file, params string[] contents)
        {
            var d = Store.New("File", Store.Admin);
            d.Title = title;
            Store.Link(d, parent);
            // Each version's comment is the next version number: contents "one", "two" give
            // comments v1 and v2. With no contents the document has no version at all, a case
            // several tests use.
            foreach (string content in contents) Store.AddVersion(d, Encoding.UTF8.GetBytes(content), file, "text/plain", "v" + (d.LastVersion + 1), Store.Admin);
            return d;
        }

        /// <summary>A new local folder holding the named files.</summary>
        static string LocalFiles(params string[] names)
        {
            string dir = Window.Folder();
            // Each file holds "content of " plus its name, which the put test reads back from the
            // server.
            foreach (string name in names) File.WriteAllText(Path.Combine(dir, name), "content of " + name);
            return dir;
        }

        [Fact]
        public void CdGoesByHandleNumberTitleAndDotDot()
        {
            Obj top = Folder("Top"), sub = Folder("Quarterly Reports", top);
            Doc(top, "Quarterly.txt", "q.txt", "x");
            // "quarterly*" also matches the document Quarterly.txt, yet cd lands on the
            // collection. The regex "^Q.*s$" matches only "Quarterly Reports". %DSHandle% prints
            // the id, %DSObject% the full handle.
            string result = Run($"cd {top.Handle}\ncd \"quarterly*\"\necho %DSObject%\ncd ..\necho %DSHandle%\ncd -regex \"^Q.*s$\"\ncd {top.Id}\necho %DSObject%\ncd nosuch\n");
            // The script stops at the failed cd, which is echoed after its script position with
            // the message.
            Assert.Equal($"{sub.Handle}\n{top.Id}\n{top.Handle}\n11: cd nosuch\nCD: Collection not found with title matching \"nosuch\"\n", result);
        }

        [Fact]
        public void CdRefusesWhatItCannotResolveToOneCollection()
        {
            Obj top = Folder("Orphan"), a = Folder("A1", top), b = Folder("A2", top), shared = Folder("Shared", a);
            // Linking shared under b as well gives it two parents, so ".." from it is ambiguous.
            Store.Link(shared, b);
            Obj doc = Doc(top, "Doc", "d.txt", "x");
            // resumeonerror on lets every failing cd report and the script continue; the final
            // echo prints an empty line because %DSObject% is empty after the last failure.
            string result = Run($"resumeonerror on\ncd {top.Handle}\ncd ..\ncd A*\ncd {doc.Handle}\ncd {shared.Handle}\ncd ..\necho %DSObject%\n");
            Assert.Equal("5: cd ..\nCurrent directory has no parent (orphan?)\n6: cd A*\nCD: Multiple collections which match title \"A*\"\n" +
                $"7: cd {doc.Handle}\nCD: Matched object is not a Collection: \"{doc.Handle}\" ({doc.Handle})\n" +
                "9: cd ..\nCurrent directory has multiple parents; \"..\" is ambiguous\n\nExitCode=0\n", result);
        }

        [Fact]
        public void DirListsMembersAndLongShowsLockAndMimeType()
        {
            Obj top = Folder("Listed"), sub = Folder("Sub", top);
            Obj a = Doc(top, "a.txt", "a.txt", "12345"), b = Doc(top, "b.txt", "b.txt", "1");
            // Locking a through the Store makes the long listing show "Locked: Yes" for it alone.
            a.LockOwner = Store.Admin;
            // "S.*" is a regex and matches only Sub. "?.tx?" is a wildcard and matches both text
            // documents. "[" is not a valid regex, so the .NET parse error is printed and the
            // script stops.
            string result = Run($"cd {top.Handle}\ndir\necho %DSItemCount% %DSItem-1% %DSHandle%\ndir -long \"*.txt\"\ndir -regex \"S.*\"\ndir \"?.tx?\"\ndir -regex \"[\"\n");
            // Dates print in the local time zone in month/day/year form, so the expected text is
            // built from the objects' own times.
            Func<DateTime, string> at = t => t.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss");
            // After dir, %DSItemCount% counts all three members and %DSItem-1% is the first one
            // listed.
            Assert.Equal($"Directory of Listed ({top.Handle})\n{a.Handle}: a.txt (a.txt 5B)\n{b.Handle}: b.txt (b.txt 1B)\n{sub.Handle}: Sub\n" +
                $"3 {a.Handle} {top.Id}\nDirectory of Listed ({top.Handle})\n" +
                $"{a.Handle} (5B, created {at(a.Created)}, modified {at(a.Modified)})\n Title: a.txt\n Owner: admin (User-1)\n Filename: a.txt\n Locked: Yes\n MIME type: text/plain\n" +
                $"{b.Handle} (1B, created {at(b.Created)}, modified {at(b.Modified)})\n Title: b.txt\n Owner: admin (User-1)\n Filename: b.txt\n Locked: No\n MIME type: text/plain\n" +
                $"Directory of Listed ({top.Handle})\n{sub.Handle}: Sub\nDirectory of Listed ({top.Handle})\n{a.Handle}: a.txt (a.txt 5B)\n{b.Handle}: b.txt (b.txt 1B)\n" +
                $"Directory of Listed ({top.Handle})\n9: dir -regex \"[\"\nparsing \"[\" - Unterminated [] set.\n", result);
        }

        [Theory]
        [InlineData("", "L1|L1 L2|L1 L2 L3")]
        [InlineData("-all", "L1|L1 L2|L1 L2 L3|L1 L2 n.txt")]
        [InlineData("-all -flat", "L1|L2|L3|n.txt")]
        [InlineData("-all -depth=2", "L1|L1 L2")]
        public void TreeShowsTheHierarchyToItsDepthAndDocumentsWithAll(string options, string lines)
        {
            Obj top = Folder("Tree"), l1 = Folder("L1", top), l2 = Folder("L2", l1), l3 = Folder("L3", l2);
            Doc(l2, "n.txt", "n.txt", "x");
            // Without -all only collections show; -all adds documents, -flat drops indenting, and
            // -depth=2 stops after two levels.
            string result = Run($"tree {options} {top.Handle}\n");
            // The header and the blank line after it are skipped, the run stops at the exit line,
            // and each line loses its trailing handle-and-date part, leaving only indent and
            // title.
            var shown = result.Split('\n').Skip(2).TakeWhile(l => l != "ExitCode=0").Select(l => Regex.Replace(l, @" \((Collection|File)-\d+, \w+day, .*\)$", ""));
            Assert.Equal($"Directory Hierarchy of {top.Handle} ({fixture.Server.BaseUrl})", result.Split('\n')[0]);
            // Each case is written as space-separated paths; the number of spaces gives the
            // indent. "L1 L2 n.txt" expects two spaces, then "n.txt".
            Assert.Equal(lines.Split('|').Select(l => new string(' ', l.Count(c => c == ' ')) + l.Split(' ').Last()), shown);
        }

        [Fact]
        public void TreeWritesToTheOutputFileAndShowsADocumentsVersionsAndRenditions()
        {
            Obj top = Folder("Out"), sub = Folder("Inner", top), doc = Doc(top, "Report", "report.txt", "one", "two");
            string file = Path.Combine(Window.Folder(), "tree.txt");
            // The second tree names version 2 of the document with the handle/2 form.
            string result = Run($"tree -output={file} {top.Handle}\ntree {doc.Handle}/2\n");
            // The output file is written in UTF-16 with platform line ends, so it is read as
            // Unicode and its line ends are normalised before comparing.
            Assert.StartsWith($"Directory Hierarchy of {top.Handle} ({fixture.Server.BaseUrl})\n\nInner ({sub.Handle}, ",
                File.ReadAllText(file, Encoding.Unicode).Replace(Environment.NewLine, "\n"));
            var v2 = doc.Versions[1];
            // The version shows its rendition, and the rendition shows its content element.
            Assert.Equal($"Document Hierarchy of {doc.Handle}/2 ({fixture.Server.BaseUrl})\n\n- Report ({doc.Handle}/2)\n" +
                $"\t+-- report.txt ({v2.Rendition.Handle})\n\t\t+-- report.txt (ContElem-1)\nExitCode=0\n", result);
        }

        [Theory]
        [InlineData("File-999", "Document")]
        [InlineData("MailMessage-999", "Mail Message")]
        public void TreeOfADocumentThatDoesNotExistFails(string handle, string kind)
        {
            // The header names a Document or a Mail Message by the handle's class and is printed
            // before the server's 404, after which the script stops.
            Assert.Equal($"{kind} Hierarchy of {handle} ({fixture.Server.BaseUrl})\n\n3: tree {handle}\nHTTP NotFound: Not Found\n", Run($"tree {handle}\necho never\n"));
        }

        [Fact]
        public void MkdirCreatesCollectionsWithPropertiesAndSendsTheClass()
        {
            Obj top = Folder("Made");
            var log = new StringWriter();
            // The server logs its requests while this writer is set; it is cleared straight after
            // the run so other tests are not logged.
            fixture.Server.Log = log;
            string result = Run($"cd {top.Handle}\nmkdir \"Q1 2024\" \"summary=First quarter\"\nmkdir -type=collection Typed\necho %DSObject%\nmkdir -type=File Bad\n");
            fixture.Server.Log = null;
            // The two new collections are the members of top in the order they were made.
            Obj q1 = top.Members[0], typed = top.Members[1];
            Assert.Equal($"Creating collection: Q1 2024\nResult handle: {q1.Handle}\nCreating collection: Typed\nResult handle: {typed.Handle}\n{typed.Handle}\n" +
                "7: mkdir -type=File Bad\nMkdir: custom object name is not a Collection-derived custom object: File\n", result);
            Assert.Equal(new[] { "Q1 2024", "First quarter", "Typed" }, new[] { q1.Title, q1.Get("summary"), typed.Title });
            // The log proves that the class given by -type reaches the server in the MKCOL
            // request, which answers 201.
            Assert.Contains($"/MKCOL/{top.Handle}/collection -> 201", log.ToString());
        }

        [Fact]
        public void MkdirSendsCharactersBeyondAscii()
        {
            Obj top = Folder("Made here");
            // Quoting keeps the spaces; the assertion checks that accented letters, a dash and CJK
            // characters arrive unchanged.
            Run($"cd {top.Handle}\nmkdir \"Café Ünïcode\" \"summary=Grüße – 東京\"\n");
            Assert.Equal(("Café Ünïcode", "Grüße – 東京"), (top.Members[0].Title, top.Members[0].Get("summary")));
        }

        [Fact]
        public void MkdirAndPutSendDatesInTheServersFormatWhateverTheRegionalSetting()
        {
            Obj top = Folder("Dated");
            string dir = LocalFiles("d.txt");
            Window.With(form =>
            {
                // The culture is set on the window's thread inside Window.With, so the commands
                // parse and send the date under Finnish settings instead of invariant ones.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fi-FI");
                Window.Run(form, $"@echo off\n{fixture.Login}lcd {dir}\ncd {top.Handle}\nmkdir -q Due \"expiration_date=2024-03-07 10:00:00\"\n" +
                    "put -q d.txt \"expiration_date=2024-03-07 10:00:00\"\n");
            });
            // The given time is local and must reach the server as UTC in ISO form with a Z; in a
            // UTC+2 zone, 10:00 on 7 March becomes "2024-03-07T08:00:00Z".
            string expected = new DateTime(2024, 3, 7, 10, 0, 0).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            // Both the mkdir collection and the put document must hold the same UTC string.
            Assert.Equal(new[] { expected, expected }, top.Members.Select(m => m.Get("expiration_date")));
        }

        [Fact]
        public void CopyAddsEveryTitleMatchToTheDestination()
        {
            Obj top = Folder("CopyFrom"), dest = Folder("CopyTo");
            Obj a = Doc(top, "a.txt", "a.txt", "x"), b = Doc(top, "b.txt", "b.txt", "y");
            Doc(top, "c.csv", "c.csv", "z");
            // C followed by the id is the short form of a collection handle. c.csv does not match
            // "*.txt", so two items are copied and %DSResult-2% is b.
            string result = Run($"cd {top.Handle}\ncopy \"*.txt\" C{dest.Id}\necho %DSResultCount% %DSResult-2% %DSObject%\ncopy a.txt nohandle\n");
            Assert.Equal($"Copying item: {a.Handle} to {dest.Handle}\nCopying item: {b.Handle} to {dest.Handle}\nResult handle: {dest.Handle}\n2 file(s) copied to: {dest.Handle}\n" +
                $"2 {b.Handle} {dest.Handle}\n6: copy a.txt nohandle\nCopy: Destination is not a handle: nohandle\n", result);
            Assert.Equal(new[] { a, b }, dest.Members);
            // Copy adds a link, so a stays in top and gains dest as a second parent.
            Assert.Equal(new[] { top, dest }, a.Parents);
        }

        [Fact]
        public void MoveTakesAnItemFromTheCurrentCollectionToAnother()
        {
            Obj top = Folder("MoveFrom"), dest = Folder("MoveTo"), doc = Doc(top, "m.txt", "m.txt", "x");
            // The missing handle is announced as "Moving item" before the server answers 404.
            string result = Run($"cd {top.Handle}\nmove {doc.Handle} {dest.Handle}\necho %DSObject%\nmove File-999 {dest.Handle}\n");
            Assert.Equal($"Moving item: {doc.Handle} to {dest.Handle}\nResult handle: {dest.Handle}\n{dest.Handle}\n" +
                $"Moving item: File-999 to {dest.Handle}\n6: move File-999 {dest.Handle}\nMove: HTTP NotFound: Not Found\n", result);
            // Move replaces the link to the current collection, so dest is the document's only
            // parent.
            Assert.Equal(new[] { dest }, doc.Parents);
        }

        [Fact]
        public void RenameSetsTheTitle()
        {
            Obj doc = Doc(Folder("Renamed"), "old", "r.txt", "x");
            // A successful rename also sets the %title% variable to the new title.
            string result = Run($"rename {doc.Handle} \"Budget 2024\"\necho %DSObject%|%title%\nrename File-999 x\n");
            Assert.Equal($"{doc.Handle}|Budget 2024\n5: rename File-999 x\nHTTP NotFound: Not Found\n", result);
            Assert.Equal("Budget 2024", doc.Title);
        }

        [Fact]
        public void DeleteRemovesAHandleOrEveryTitleMatch()
        {
            Obj top = Folder("Deleting"), keep = Doc(top, "keep.doc", "k.doc", "x");
            Obj one = Doc(top, "one.tmp", "1.tmp", "x"), two = Doc(top, "two.tmp", "2.tmp", "x"), three = Doc(top, "three", "3.txt", "x");
            // After the glob delete, %DSObject% is the first deleted item. Deleting by handle
            // needs no current-collection match. -mine is refused, so keep survives.
            string result = Run($"cd {top.Handle}\ndel \"*.tmp\"\necho %DSResultCount% %DSObject%\ndelete {three.Handle}\ndelete -mine {keep.Handle}\n");
            Assert.Equal($"Deleting item: one.tmp ({one.Handle})\nDeleting item: two.tmp ({two.Handle})\n2 objects deleted.\n2 {one.Handle}\n" +
                $"Deleting item: three ({three.Handle})\n1 objects deleted.\n7: delete -mine {keep.Handle}\nDelete: linked items are not supported\n", result);
            Assert.Equal(new[] { keep }, top.Members);
        }

        [Fact]
        public void DeleteAsksForEachItemWithPromptOn()
        {
            Obj top = Folder("Asking"), a = Doc(top, "a.tmp", "a.tmp", "x"), b = Doc(top, "b.tmp", "b.tmp", "x");
            string result = null;
            Window.With(form =>
            {
                // The first confirmation clicks Skip for a.tmp and registers Delete for the next
                // one, so b.tmp is deleted and a.tmp stays.
                Window.Answer("Confirmation", f => { Window.Click(f, "Skip"); Window.Answer("Confirmation", "Delete"); });
                result = Window.Run(form, $"@echo off\n{fixture.Login}cd {top.Handle}\nprompt on\ndel *.tmp\n");
            });
            Assert.Contains($"Operation Skipped. Item not deleted.\n", result);
            Assert.Equal(new[] { a }, top.Members);
        }

        [Fact]
        public void DisownRemovesItemsFromTheCurrentCollectionOnlyAndNeverOrphans()
        {
            Obj top = Folder("Disowning"), other = Folder("Elsewhere"), shared = Doc(top, "shared", "s.txt", "x"), only = Doc(top, "only", "o.txt", "x");
            // Linking shared to a second collection is what lets disown remove it from top without
            // orphaning it.
            Store.Link(shared, other);
            string result = Run($"cd {top.Handle}\ndisown shared\necho %DSResultCount% %DSObject%\ndisown {only.Handle}\n");
            // A title such as "shared" works like a handle. For only, top is its sole parent, so
            // disown cancels and the failure message is empty.
            Assert.Equal($"Querying item properties: {shared.Handle}\nDeleting item: {shared.Handle}\nResult handle: {shared.Handle}\n1 objects deleted.\n1 {shared.Handle}\n" +
                $"Querying item properties: {only.Handle}\nThe operation was canceled. It would cause the target object to become orphan: {only.Handle}\n" +
                $"6: disown {only.Handle}\n(no message)\n", result);
            Assert.Equal(new[] { other }, shared.Parents);
            Assert.Equal(new[] { only }, top.Members);
        }

        [Fact]
        public void LineageFollowsParentsUpAndGivesTheLocalPath()
        {
            Obj top = Folder("Projects"), sub = Folder("Q1: Plans", top), doc = Doc(sub, "Budget", "b.txt", "x");
            string result = Run($"lineage {doc.Handle}\necho %DSItemCount% %DSItem-3% %DSPath%\nlineage File-999\n");
            // %DSItem-3% is the topmost ancestor. %DSPath% joins titles from the top down with
            // backslashes, and the colon in "Q1: Plans" becomes a semicolon.
            Assert.Equal($"Ancestral Hierarchy of {doc.Handle} ({fixture.Server.BaseUrl})\n\n{doc.Handle}: Budget\n{sub.Handle}: Q1: Plans\n{top.Handle}: Projects\n" +
                $"3 {top.Handle} Projects\\Q1; Plans\\Budget\n5: lineage File-999\nLineage: HTTP NotFound: Not Found\n", result);
        }

        [Fact]
        public void PutUploadsEveryMatchWithPropertiesIntoTheCurrentOrParentCollection()
        {
            Obj top = Folder("Uploads"), other = Folder("Parent");
            string dir = LocalFiles("a.txt", "b.txt", "c.csv");
            // -parent: sends c.csv to another collection than the current one, title=Sheet
            // replaces its file-name title, and resumeonerror on lets both later failures report.
            string result = Run($"resumeonerror on\nlcd {dir}\ncd {top.Handle}\nput *.txt \"summary=Scanned files\"\necho %DSResultCount%\n" +
                $"put -parent:{other.Handle} c.csv title=Sheet\nput *.pdf\nput -mail a.txt\n");
            // The order of the uploaded members is not checked, so the titles are sorted before
            // comparing.
            Assert.Equal(new[] { "a.txt", "b.txt" }, top.Members.Select(m => m.Title).OrderBy(t => t));
            Assert.All(top.Members, m => Assert.Equal("Scanned files", m.Get("summary")));
            Assert.Equal("Sheet", other.Members.Single().Title);
            Assert.Equal("content of c.csv", Encoding.UTF8.GetString(other.Members[0].Preferred.Data));
            // The uploaded file's content is checked directly, and the count echo shows that
            // "*.txt" matched two files.
            Assert.EndsWith($"2\nUploading {dir}/c.csv\nResult handle: {other.Members[0].Handle}\n9: put *.pdf\nPut: No matches for: *.pdf\n" +
                "10: put -mail a.txt\nPut: mail messages are not supported\n", result);
        }

        [Theory]
        [InlineData("setparam uploadclashprompt 0\nsetparam uploadasnewdoc 0\n", null, 1, 2)]
        [InlineData("", "Upload", 2, 1)]
        [InlineData("", "Skip", 1, 1)]
        public void PutOfAnExistingTitleAddsAVersionOrADocumentAsTheSettingsAndTheUserSay(string settings, string answer, int documents, int versions)
        {
            Obj top = Folder("Clash");
            Obj old = Doc(top, "a.txt", "a.txt", "old");
            string dir = LocalFiles("a.txt"), result = null;
            Window.With(form =>
            {
                // Without an answer no dialog is expected; the first case turns the clash prompt
                // off and has put add a version to the existing document.
                if (answer != null) Window.Answer("Confirmation", answer);
                result = Window.Run(form, $"@echo off\n{fixture.Login}{settings}lcd {dir}\ncd {top.Handle}\nput a.txt\n");
            });
            Assert.EndsWith("ExitCode=0\n", result);
            // Upload makes a second document and leaves the old one with one version; Skip changes
            // nothing.
            Assert.Equal(documents, top.Members.Count);
            Assert.Equal(versions, old.Versions.Count);
        }

        [Fact]
        public void GetDownloadsDocumentsVersionsAndCollectionsAndLocksWithLock()
        {
            Obj top = Folder("Downloads"), sub = Folder("Inner", top), empty = Folder("Empty", sub);
            Obj doc = Doc(top, "Budget", "budget.txt", "first", "second"), inner = Doc(sub, "Notes", "notes.txt", "inner");
            string dir = Window.Folder();
            // A plain handle gets the latest version under its file name; handle/1 with a name
            // gets that version as that file; -lock also locks; a collection is downloaded into
            // the named folder.
            string result = Run($"lcd {dir}\nget {doc.Handle}\nget {doc.Handle}/1 old.txt\nget -lock {doc.Handle} locked\n" +
                $"get {top.Handle} all\necho %DSResultCount% %DSResult-1% %DSResult-2%\nget {empty.Handle}\n");
            // The inner document lands directly in "all", not in a subfolder named after its
            // collection.
            Assert.Equal(new[] { "second", "first", "second", "second", "inner" },
                new[] { "budget.txt", "old.txt", "locked/budget.txt", "all/budget.txt", "all/notes.txt" }.Select(f => File.ReadAllText(Path.Combine(dir, f))));
            // Only the -lock download left the document locked by admin.
            Assert.Equal(Store.Admin, doc.LockOwner);
            // The collection download's results are sub then doc. The empty collection is refused
            // with a title-match message.
            Assert.EndsWith($"2 {sub.Handle} {doc.Handle}\n9: get {empty.Handle}\nGet: Object not found with title matching \"\"\n", result);
        }

        [Fact]
        public void GetOfACollectionReportsAMemberThatFailsToDownload()
        {
            Obj top = Folder("Partly"), good = Doc(top, "a.txt", "a.txt", "A");
            Folder("Nothing", top);
            // The bare document has no version, so one member cannot be downloaded.
            Doc(top, "Bare", "bare.txt");
            string dir = Window.Folder();
            string result = Run($"resumeonerror on\nlcd {dir}\nget {top.Handle}\necho %DSResultCount% %DSResult-1%\n");
            Assert.Equal("A", File.ReadAllText(Path.Combine(dir, "a.txt")));
            // The collection download reports the server's BadRequest, but a.txt is still written
            // and the results still name the good document.
            Assert.EndsWith($"5: get {top.Handle}\nHTTP BadRequest: Bad Request\n2 {good.Handle}\nExitCode=0\n", result);
        }

        [Fact]
        public void GetOfATitleDownloadsEveryMatchAndReportsNone()
        {
            Obj top = Folder("Titles"), a = Doc(top, "a.txt", "a.txt", "A"), b = Doc(top, "b.txt", "b.txt", "B");
            string dir = Window.Folder();
            // With a folder argument, each match is downloaded into that subfolder of the local
            // directory; the first match becomes the result handle.
            string result = Run($"lcd {dir}\ncd {top.Handle}\nget -regex \"^[ab]\\.txt$\" out\necho %DSResultCount% %DSResult-2%\nget nomatch\n");
            Assert.Equal($"Downloading item: a.txt\nDownloading item: b.txt\nFile(s) downloaded to: {dir}/out\nResult handle: {a.Handle}\n2 {b.Handle}\n" +
                "7: get nomatch\nGet: Object not found with title matching \"nomatch\"\n", result);
            Assert.Equal("B", File.ReadAllText(Path.Combine(dir, "out", "b.txt")));
        }

        [Fact]
        public void GetOfAMailMessageWritesItAsAMsgFileOrReportsAnAttachmentThatFails()
        {
            var mail = Store.New("MailMessage", Store.Admin);
            mail.Title = "Budget";
            foreach (var p in new[] { ("from", "ann@example.com"), ("to", "bob@example.com"), ("subject", "Budget"), ("body", "Hello Bob") }) mail.P[p.Item1] = p.Item2;
            Store.Link(mail, Folder("Mail"));
            // The message keeps the from, to, subject and body properties as well as an RFC 822
            // version.
            Store.AddVersion(mail, Encoding.UTF8.GetBytes("Subject: Budget\r\n\r\nHello Bob\r\n"), "note.eml", "message/rfc822", null, Store.Admin);
            var broken = Store.New("MailMessage", Store.Admin);
            broken.Title = "Broken";
            var attachment = Store.New("File", Store.Admin);
            attachment.Title = "never-uploaded.txt";
            // broken's only attachment is a document that never got a version, so downloading
            // broken fails.
            Store.Link(attachment, broken);
            string dir = Window.Folder();
            string result = Run($"get {mail.Handle} {dir}\nget {broken.Handle} {dir}\n");
            Assert.Equal($"Downloading item: Budget.msg\nDownloading item: Broken.msg\n4: get {broken.Handle} {dir}\nHTTP BadRequest: Bad Request\n", result);
            byte[] msg = File.ReadAllBytes(Path.Combine(dir, "Budget.msg"));
            // The .msg file starts with the Compound File Binary signature.
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, msg.Take(4));
            Assert.Contains("bob@example.com", Encoding.Unicode.GetString(msg));
            // Only Budget.msg exists afterwards, so the failed download of Broken left no file
            // behind.
            Assert.Equal(new[] { Path.Combine(dir, "Budget.msg") }, Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void NewVersionUploadsAFileWithItsComment()
        {
            Obj doc = Doc(Folder("Versions"), "Plan", "plan.txt", "one");
            string dir = LocalFiles("plan2.txt");
            // A "comment=" property becomes the new version's revision comment. A local file that
            // does not exist is refused before upload.
            string result = Run($"lcd {dir}\nnewversion plan2.txt {doc.Handle} \"comment=March figures\"\necho %DSObject% %DSResultCount%\nnewversion nosuch.txt {doc.Handle}\n");
            Assert.Equal($"{doc.Handle} 1\n6: newversion nosuch.txt {doc.Handle}\nNewVersion: No such file: {dir}/nosuch.txt\n", result);
            Assert.Equal(new[] { "v1", "March figures" }, doc.Versions.Select(v => v.Get("revision_comments")));
            // The preferred rendition's "document" property takes the uploaded file name.
            Assert.Equal("plan2.txt", doc.Preferred.Get("document"));
        }

        [Fact]
        public void HistoryListsEveryVersion()
        {
            Obj doc = Doc(Folder("History"), "Plan", "plan.txt", "one", "three");
            string result = Run($"history {doc.Handle}\nhistory {Store.Root.Handle}\n");
            Func<Obj, string> at = v => v.Created.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss");
            // Each version is listed with its comment, creator, file and size: "one" is 3 bytes
            // and "three" 5. A collection such as Root is refused.
            Assert.Equal($"History of {doc.Handle}\n\n" +
                $"Version-1 (created {at(doc.Versions[0])})\n Comment: v1\n Created by: admin\n Filename: plan.txt\n MIME type: text/plain\n Size: 3B\n" +
                $"Version-2 (created {at(doc.Versions[1])})\n Comment: v2\n Created by: admin\n Filename: plan.txt\n MIME type: text/plain\n Size: 5B\n" +
                $"4: history {Store.Root.Handle}\nHistory: Cannot show history on a non-Document class \"Collection\"\n", result);
        }

        [Fact]
        public void LockAndUnlockADocumentAndAnotherUsersLockIsRefused()
        {
            Obj doc = Doc(Folder("Locks"), "L", "l.txt", "x"), held = Doc(Folder("Held"), "H", "h.txt", "x");
            Obj other = Store.New("User", Store.Admin);
            // The lock is set straight in the Store for another user, so admin can neither lock
            // nor unlock the document.
            held.LockOwner = other;
            string result = Run($"resumeonerror on\nlock {doc.Handle}\necho %DSObject%\nunlock {doc.Handle}\necho %DSObject%\nlock {held.Handle}\nunlock {held.Handle}\n");
            // admin appears as User-1. After a lock %DSObject% is the lock owner, after an unlock
            // the document. Each refusal prints its message both before and after the echoed
            // command.
            Assert.Equal($"{doc.Handle} locked by User-1\nUser-1\n{doc.Handle} unlocked\n{doc.Handle}\n" +
                $"The file {held.Handle} is already locked by another user.\n8: lock {held.Handle}\nThe file {held.Handle} is already locked by another user.\n" +
                $"The file {held.Handle} is already locked by another user.\n9: unlock {held.Handle}\nThe file {held.Handle} is already locked by another user.\n", result);
            Assert.Null(doc.LockOwner);
            Assert.Equal(other, held.LockOwner);
        }

        [Fact]
        public void OpenShowsADocumentWithItsProgramAndACollectionsViewPageInTheBrowser()
        {
            Obj top = Folder("Opened"), doc = Doc(top, "Memo", "memo.dorsazo5", "text");
            string dir = Window.Folder(), tool = Window.Recorder(dir), result = null;
            // Associations for the test's own extension and for .html point at the recorder, so
            // open runs it with the downloaded file or the view address.
            Window.Associate(".dorsazo5", tool, () => Window.Associate(".html", tool, () =>
                result = Run($"cd {top.Handle}\nopen {doc.Handle}\nopen\nopen \"mem*\"\nopen nosuch\n")));
            // A document opens from a folder named by its handle under the temp directory.
            string local = Path.Combine(Path.GetTempPath(), doc.Handle, "memo.dorsazo5");
            // open with no argument opens the current collection's view page. The launches are
            // sorted so their order does not matter.
            Assert.Equal(new[] { local, local, fixture.Server.BaseUrl + "dsweb/View/" + top.Handle }, Window.Recorded(dir, 3).OrderBy(l => l));
            Assert.Equal("Downloading item: memo.dorsazo5\nDownloading item: memo.dorsazo5\n7: open nosuch\nOpen: Document not found with title \"nosuch\"\n", result);
        }

        [Fact]
        public void EditOpensTheDownloadInTheEditorAndLocksWithLock()
        {
            Obj top = Folder("Edited"), doc = Doc(top, "Memo", "memo.dorsazo6", "text");
            string dir = Window.Folder(), dest = Path.Combine(dir, "mine.dorsazo6"), result = null;
            // Without a destination the download goes under temp, as with open; -lock with a
            // destination writes there and locks. A collection cannot be edited.
            Window.Associate(".dorsazo6", Window.Recorder(dir), () => result = Run($"edit {doc.Handle}\nedit -lock {doc.Handle} {dest}\necho %DSObject%\nedit {top.Handle}\n"));
            Assert.Equal(new[] { Path.Combine(Path.GetTempPath(), doc.Handle, "memo.dorsazo6"), dest }, Window.Recorded(dir, 2));
            Assert.Equal($"Downloading item: memo.dorsazo6\nDownloading item: mine.dorsazo6\n{doc.Handle}\n6: edit {top.Handle}\nEdit: Don't know how to edit \"{top.Handle}\"\n", result);
            Assert.Equal(Store.Admin, doc.LockOwner);
        }

        [Fact]
        public void ListRenditionsShowsEachVersionsRenditions()
        {
            Obj doc = Doc(Folder("Renditions"), "Spec", "spec.txt", "1", "2");
            Obj r1 = doc.Versions[0].Rendition, r2 = doc.Versions[1].Rendition;
            // F followed by the id is the short document form; /1 limits the list to that version
            // and /9 names a version that does not exist.
            string result = Run($"listrenditions {doc.Handle}\necho %DSItemCount% %DSItem-2%\nlistrenditions F{doc.Id}/1\nlistrenditions {doc.Handle}/9\n");
            Assert.Equal($"Renditions of {doc.Handle}\n- Spec ({doc.Handle}/1)\n\tspec.txt ({r1.Handle})\n- Spec ({doc.Handle}/2)\n\tspec.txt ({r2.Handle}) [preferred]\n2 {r2.Handle}\n" +
                $"Renditions of {doc.Handle}/1\n- Spec ({doc.Handle}/1)\n\tspec.txt ({r1.Handle})\n" +
                $"Renditions of {doc.Handle}/9\n6: listrenditions {doc.Handle}/9\nListRenditions: No such Version: {doc.Handle}/9\n", result);
        }

        [Fact]
        public void GetHandleNormalisesShortFormsAndVersions()
        {
            Obj doc = Doc(Folder("Handles"), "H", "h.txt", "1", "2");
            // C and F short forms become full handles; a version suffix yields the version's own
            // handle, whose id %DSHandle% then prints.
            string result = Run($"gethandle C{Store.Root.Id}\ngethandle F{doc.Id}/2\necho %DSHandle%\ngethandle F{doc.Id}/9\n");
            Assert.Equal($"Result handle: {Store.Root.Handle}\nResult handle: {doc.Versions[1].Handle}\n{doc.Versions[1].Id}\n" +
                $"6: gethandle F{doc.Id}/9\nGetHandle: No such Version: {doc.Handle}/9\n", result);
        }

        [Fact]
        public void ReplicateCopiesADocumentOrACollectionTreeWithinTheServer()
        {
            Obj src = Folder("Source"), inner = Folder("Inner", src), dest = Folder("Target");
            Obj doc = Doc(src, "Plan", "plan.txt", "one", "two");
            src.P["summary"] = "kept";
            // -v copies every version into the current collection. The tree replicate keeps
            // properties and subcollections. File-999 fails the PROPFIND check.
            string result = Run($"cd {dest.Handle}\nreplicate -v {doc.Handle}\necho %DSResultCount% %DSResult-4% %DSObject%\nreplicate {src.Handle} {dest.Handle}\nreplicate File-999\n");
            Obj copy = dest.Members[0], tree = dest.Members[1];
            Assert.Equal(new[] { "one", "two" }, copy.Versions.Select(v => Encoding.UTF8.GetString(v.Data)));
            Assert.Equal(new[] { "v1", "v2" }, copy.Versions.Select(v => v.Get("revision_comments")));
            Assert.Equal(new[] { "kept", "Inner", "Plan", "two" }, new[] { tree.Get("summary"), tree.Members[0].Title, tree.Members[1].Title, Encoding.UTF8.GetString(tree.Members[1].Preferred.Data) });
            // The copy's versions are numbered 2 and 3, as the result pairs show.
            Assert.Equal(new[] { 2, 3 }, copy.Versions.Select(v => v.VNum));
            Assert.Contains($"Result handle pair 2: {doc.Handle}/2 --> {copy.Handle}/3\n4 {copy.Handle}/3 {copy.Handle}/2\n", result);
            // Without -v only the latest version is copied, so the tree's Plan holds "two".
            Assert.EndsWith($"Result handle pair 2: {inner.Handle} --> {tree.Members[0].Handle}\nResult handle pair 3: {doc.Handle}/2 --> {tree.Members[1].Handle}/2\n7: replicate File-999\nReplicate: Object failed PROPFIND (does not exist?); handle: File-999\n", result);
        }

        [Fact]
        public void ReplicateReachesASecondServerThroughAMappedKey()
        {
            Obj src = Folder("Shipped");
            Doc(src, "Plan", "plan.txt", "one", "two");
            using (var second = new Server(Server.FreePort(), "admin", "secret"))
            {
                second.Start();
                // mapserver stores the second login under the key "remote". After logging back in
                // to the first server, replicate reaches the second by that key, and an unknown
                // key is refused.
                string result = Run($"login -q {second.BaseUrl} admin secret\nmapserver remote\nlogin -q {fixture.Server.BaseUrl} admin secret\n" +
                    $"replicate {src.Handle} {second.Store.Root.Handle} remote\nreplicate {src.Handle} {second.Store.Root.Handle} nowhere\n");
                Obj copy = second.Store.Root.Members.Single();
                Assert.Equal(new[] { "Shipped", "Plan", "two" }, new[] { copy.Title, copy.Members[0].Title, Encoding.UTF8.GetString(copy.Members[0].Preferred.Data) });
                // The copied tree has the title, the document and only its latest content.
                Assert.EndsWith($"7: replicate {src.Handle} {second.Store.Root.Handle} nowhere\nReplicate: No context found which matches nowhere\n", result);
            }
        }

        [Fact]
        public void ReplicateOfADocumentWithoutVersionsGivesNoResult()
        {
            Obj dest = Folder("NoVersions"), empty = Doc(Folder("Bare"), "Bare", "bare.txt");
            // With no version to copy the command yields no result: count 0, handle -1 and an
            // empty object.
            string result = Run($"replicate {empty.Handle} {dest.Handle}\necho %DSResultCount% %DSHandle% [%DSObject%]\n");
            Assert.Equal($"Querying document revisions: {empty.Handle}\n0 -1 []\nExitCode=0\n", result);
            Assert.Empty(dest.Members);
        }
    }
}
