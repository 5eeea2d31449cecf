/*
 * Runs setaccess and the user, group and member commands as scripts through PropertyTests.Run
 * against the fixture's server, then checks both the printed output and the server's Store objects
 * afterwards. The fixture is created once for the class, so its Store keeps every object made by
 * earlier tests. Each test therefore makes fresh principals, documents and collections and
 * compares against them, or against a count taken just before the script, never against absolute
 * contents. The theory cases trace how each setaccess clause rewrites an access list, and how
 * refused commands leave the store as it was.
 */
using System.Collections.Generic;
using System.Linq;
using DocServer;
using Xunit;

namespace DorsaZo.Tests
{
    /// <summary>setaccess and the user, group and member commands, run in the window against the stand-in server.</summary>
    public class AccessTests : IClassFixture<DocServerFixture>
    {
        /// <summary>
        /// One fixture, and so one server and one Store, is shared by every test in the class.
        /// </summary>
        readonly DocServerFixture fixture;
        readonly Store store;
        public AccessTests(DocServerFixture fixture) { this.fixture = fixture; store = fixture.Server.Store; }

        string Run(string script) => PropertyTests.Run(fixture, script);

        Obj Principal(string cls, string title)
        {
            var p = store.New(cls, store.Admin);
            p.Title = title;
            // Titles repeat from test to test on the shared Store, so a user's username takes its
            // id as a suffix to stay unique: a user "u1" with Id 17 gets "u117".
            if (cls == "User") p.P["username"] = title + p.Id;
            return p;
        }

        /// <summary>Each entry as title:grants, sorted; the six grants of 6-level access are "all".</summary>
        static string Acl(Obj o) => string.Join(" ", o.Acl.Select(a => a.Who.Title + ":" +
            (a.Grants.Count == 6 && !a.Grants.Except(Store.SixGrants).Any() ? "all" : string.Join(",", a.Grants.OrderBy(g => g)))));

        /// <summary>
        /// {0} = user u1, {1} = user u2, {2} = group g. The 6-level list is admin:all u1:readobject,writeobject g:readlinked;
        /// the 3-level one is admin:managers u1:readers g:searchers. A null acl = the list is left as it was.
        /// </summary>
        [Theory]
        [InlineData(6, "+readProps:{1},{2}", "admin:all u1:readobject,writeobject g:readlinked,readobject u2:readobject")]
        [InlineData(6, "-writeProps:{0} -readContent:{2}", "admin:all u1:readobject")]
        [InlineData(6, "=readProps:{2}", "admin:manage,readhistory,readlinked,writelinked,writeobject u1:writeobject g:readlinked,readobject")]
        [InlineData(6, "purge:{0},{2} +manage:{1}", "admin:all u2:manage")]
        [InlineData(3, "+writer:{0} =reader:{2}", "admin:managers u1:writers g:readers,searchers")]
        [InlineData(6, "+reader:{0}", null, "SetAccess: Cannot apply 3-level ACL to the server because it is using 6-level ACLs: +reader:{0}")]
        [InlineData(3, "+readProps:{0}", null, "SetAccess: Cannot apply 6-level ACL to the server because it is using 3-level ACLs: +readProps:{0}")]
        [InlineData(6, "+readProps:{0} -readProps:nothandle", null, "SetAccess: Not a handle: nothandle")]
        [InlineData(6, "+readProps:User-999", null, "Could not set acl: HTTP/1.1 409 Conflict")]
        [InlineData(6, "readProps:{0}", null, "Syntax error: SetAccess: Do not understand argument readProps:{0}")]
        public void SetAccessGrantsRevokesSetsAndPurgesAsItsClausesSay(int levels, string clauses, string acl, string error = null)
        {
            // Groups and users take entries alike; g is a Group, so clauses that name it check
            // group entries as well as user ones.
            Obj u1 = Principal("User", "u1"), u2 = Principal("User", "u2"), g = Principal("Group", "g");
            var d = PropertyTests.Doc(store, store.Root, "Secret", "secret.txt", "x");
            // 6-level cases keep the list the document was made with, whose admin entry the
            // expected lists show as "all"; 3-level cases replace it with a single admin:managers
            // entry.
            if (levels == 3) d.Acl = new List<Ace> { new Ace { Who = store.Admin, Grants = { "managers" } } };
            d.Acl.Add(new Ace { Who = u1, Grants = levels == 6 ? new List<string> { "readobject", "writeobject" } : new List<string> { "readers" } });
            d.Acl.Add(new Ace { Who = g, Grants = { levels == 6 ? "readlinked" : "searchers" } });
            // The list is captured before the script runs so that refused cases can show it
            // unchanged.
            string before = Acl(d), line = "setaccess " + d.Handle + " " + string.Format(clauses, u1.Handle, u2.Handle, g.Handle);
            // The echo shows that %DSObject% is left as the document's handle after success.
            string result = Run(line + "\necho %DSObject%\n");
            if (error == null) Assert.Equal($"ACL updated\nResult handle: {d.Handle}\n{d.Handle}\nExitCode=0\n", result);
            else Assert.Equal("3: " + line + "\n" + string.Format(error, u1.Handle) + "\n", result);
            // For "=readProps:{2}", readobject is taken from admin and u1 and given to g alone.
            // For "-writeProps:{0} -readContent:{2}", g loses its only grant and its entry
            // disappears. The "nothandle" case also carries a valid first clause, yet nothing is
            // applied.
            Assert.Equal(acl ?? before, Acl(d));
        }

        [Fact]
        public void CreateUserMakesTheUserWithItsPasswordAndProperties()
        {
            // Adding the store's object count to the name keeps it from clashing with a user made
            // by an earlier test.
            string name = "jsmith" + store.All.Count;
            string result = Run($"createuser {name} S3cret! email=j@example.com first_name=John\necho %DSHandle%|%DSObject%\n");
            Obj u = store.FindUser(name);
            Assert.Equal($"Result handle: {u.Handle}\n{u.Id}|{u.Handle}\nExitCode=0\n", result);
            // The first_name property becomes the user's title.
            Assert.Equal(("S3cret!", "j@example.com", "John"), (u.Get("password"), u.Get("email"), u.Title));
        }

        [Fact]
        public void CreateGroupMakesTheGroupWithItsNameAndProperties()
        {
            // The quotes keep the space inside the group name and inside the summary value.
            string result = Run("creategroup \"Finance Team\" \"summary=Q1 reviewers\"\necho %DSHandle%|%DSObject%\n");
            // The newest Group in the store is the one the command just made.
            Obj g = store.All.Last(o => o.Cls == "Group");
            Assert.Equal($"Result handle: {g.Handle}\n{g.Id}|{g.Handle}\nExitCode=0\n", result);
            Assert.Equal(("Finance Team", "Q1 reviewers"), (g.Title, g.Get("summary")));
        }

        [Theory]
        [InlineData("deleteuser", "User")]
        [InlineData("deletegroup", "Group")]
        public void DeleteUserAndDeleteGroupRemoveThePrincipalFromItsGroupsToo(string command, string cls)
        {
            Obj p = Principal(cls, "gone"), team = Principal("Group", "team");
            Store.Link(p, team);
            string result = Run($"{command} {p.Handle}\necho %DSHandle%|%DSObject%\n");
            Assert.Equal($"Deleting item: {p.Handle}\nResult handle: {p.Handle}\n{p.Id}|{p.Handle}\nExitCode=0\n", result);
            Assert.Null(store.Find(p.Handle));
            // Deleting the principal also removes it from the group it was linked to.
            Assert.Empty(team.Members);
        }

        [Fact]
        public void AddMemberAddsEachNewMemberOnceAndResultsInTheAddedOnes()
        {
            Obj g = Principal("Group", "g"), u1 = Principal("User", "u1"), u2 = Principal("User", "u2"), g2 = Principal("Group", "g2");
            // u1 is already a member, so the command reports it and does not count it.
            Store.Link(u1, g);
            string result = Run($"addmember {g.Handle} {u1.Handle} {u2.Handle} {g2.Handle}\necho %DSHandle%|%DSObject%|%DSResultCount%|%DSResult-1%|%DSResult-2%\n" +
                $"addmember -q {g.Handle} {u2.Handle}\necho %DSHandle%|%DSObject%|%DSResultCount%\n");
            // Only u2 and g2 count as added, so %DSResultCount% is 2. The quiet second run finds
            // u2 already present and adds nothing, leaving the handle -1, the object empty and the
            // count 0.
            Assert.Equal($"{u1.Handle} is already a member of {g.Handle}\nAdding {u2.Handle} to {g.Handle}\nAdding {g2.Handle} to {g.Handle}\n" +
                $"2 members added to result handle: {g.Handle}\n2 member(s) added to: {g.Handle}\n{g.Id}|{g.Handle}|2|{u2.Handle}|{g2.Handle}\n-1||0\nExitCode=0\n", result);
            Assert.Equal(new[] { u1, u2, g2 }, g.Members);
        }

        [Fact]
        public void RemoveMemberRemovesEachMemberAndResultsInTheRemovedOnes()
        {
            Obj g = Principal("Group", "g"), u1 = Principal("User", "u1"), u2 = Principal("User", "u2"), u3 = Principal("User", "u3"), u4 = Principal("User", "u4");
            foreach (var u in new[] { u1, u2, u3 }) Store.Link(u, g);
            // u4 is added first, so the members that remain show that removal keeps members added
            // during the same script. User-999 is reported as not a member and not counted.
            string result = Run($"addmember -q {g.Handle} {u4.Handle}\nremovemember {g.Handle} {u1.Handle} {u2.Handle} User-999\n" +
                "echo %DSHandle%|%DSObject%|%DSResultCount%|%DSResult-1%|%DSResult-2%\n");
            Assert.Equal($"Removing {u1.Handle} from {g.Handle}\nRemoving {u2.Handle} from {g.Handle}\nUser-999 is not a member of {g.Handle}\n" +
                $"Result handle: {g.Handle}\n2 member(s) removed from: {g.Handle}\n{g.Id}|{g.Handle}|2|{u1.Handle}|{u2.Handle}\nExitCode=0\n", result);
            Assert.Equal(new[] { u3, u4 }, g.Members);
        }

        /// <summary>{0} = group g holding user {1}; {2} = a document whose only location is collection {3}.</summary>
        [Theory]
        [InlineData("createuser admin pw", "CreateUser: HTTP Conflict: Conflict")]
        [InlineData("createuser newname pw nosuch=1", "CreateUser: Not a recognized property: User.nosuch")]
        [InlineData("createuser newname", "Syntax error: CreateUser: missing user password value")]
        [InlineData("creategroup New nosuch=1", "CreateGroup: Not a recognized property: Group.nosuch")]
        [InlineData("deleteuser User-999", "DeleteUser: HTTP NotFound: Not Found")]
        [InlineData("deletegroup notahandle", "DeleteGroup: Not a handle: notahandle")]
        [InlineData("addmember {0} {2}", "AddMember: HTTP Conflict: Conflict")]
        [InlineData("addmember Group-999 {1}", "HTTP NotFound: Not Found")]
        [InlineData("removemember {0} notahandle", "RemoveMember: Not a handle: notahandle")]
        [InlineData("removemember {3} {2}", "RemoveMember: HTTP Conflict: Conflict")]
        public void UserGroupAndMemberCommandsRefuseWhatTheirCodeAndTheServerCheckAndChangeNothing(string line, string message)
        {
            // c holds d as its only location, so removing d from c, or adding d to a group, must
            // be refused by the server.
            Obj g = Principal("Group", "g"), u = Principal("User", "u"), c = PropertyTests.Folder(store, "Only");
            Obj d = PropertyTests.Doc(store, c, "Only here", "only.txt", "x");
            Store.Link(u, g);
            // The object count taken before the run shows that a refused create or delete adds or
            // removes nothing.
            int count = store.All.Count;
            line = string.Format(line, g.Handle, u.Handle, d.Handle, c.Handle);
            // EndsWith skips the login output; "never" missing from the end shows that the script
            // stopped at the refused command.
            Assert.EndsWith("3: " + line + "\n" + message + "\n", Run(line + "\necho never\n"));
            Assert.Equal(count, store.All.Count);
            Assert.Equal(new[] { u }, g.Members);
            // Group and collection memberships are checked as well, since addmember and
            // removemember change links rather than object counts.
            Assert.Equal(new[] { d }, c.Members);
        }
    }
}
