// Stand-in for the document server (used for running and testing DorsaZo here): the in-memory object store and schema.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DocServer;

/// <summary>One access control entry: a User or Group and the grant names it holds.</summary>
public class Ace
{
    public Obj Who;
    public List<string> Grants = new List<string>();
    public Ace Clone() => new Ace { Who = Who, Grants = Grants.ToList() };
}

/// <summary>
/// Every stored thing: Collection, File, MailMessage, Version, Rendition, User, Group. Handle = Class-Id.
/// Free-form properties live in P (case-insensitive names); the rest is structure.
/// </summary>
public class Obj
{
    public string Cls;
    public int Id;
    public string Handle => Cls + "-" + Id;
    public Dictionary<string, string> P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public List<Obj> Parents = new List<Obj>();
    public List<Obj> Members = new List<Obj>();    // Collection, Group, MailMessage (attachments)
    public Obj Owner, ModifiedBy, LockOwner;
    public DateTime Created, Modified;              // UTC
    public List<Ace> Acl = new List<Ace>();
    public List<Obj> Versions = new List<Obj>();   // File, MailMessage: oldest first
    public int LastVersion;                         // highest version number handed out
    public Obj Doc, Rendition;                      // Version: its document and rendition; Rendition: Doc = its version
    public int VNum;                                // Version: number within its document
    public byte[] Data;                             // Version: content as uploaded

    public string Title { get => Get("displayname") ?? ""; set => P["displayname"] = value; }
    public string Get(string name) => P.TryGetValue(name, out var v) ? v : null;
    public bool IsContainer => Cls == "Collection" || Cls == "Group";
    public bool IsDoc => Cls == "File" || Cls == "MailMessage";
    public bool IsPrincipal => Cls == "User" || Cls == "Group";
    public Obj Preferred => Versions.LastOrDefault();
    /// <summary>The version whose content this object stands for (documents: the newest).</summary>
    public Obj ContentVersion => IsDoc ? Preferred : Cls == "Version" ? this : Cls == "Rendition" ? Doc : null;
    /// <summary>The document a lock applies to.</summary>
    public Obj LockTarget => IsDoc ? this : Cls == "Version" ? Doc : Cls == "Rendition" ? Doc.Doc : null;
}

public class Store
{
    public readonly List<Obj> All = new List<Obj>();
    readonly Dictionary<string, Obj> byHandle = new Dictionary<string, Obj>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, int> counters = new Dictionary<string, int>();
    public static readonly string[] SixGrants = { "readobject", "readlinked", "readhistory", "writeobject", "writelinked", "manage" };

    /// <summary>The account from the command line (User-1) and the top-level collection (Collection-1).</summary>
    public readonly Obj Admin, Root;

    public Store(string user, string password)
    {
        Admin = New("User", null);
        Admin.Owner = Admin.ModifiedBy = Admin;
        Admin.P["username"] = user; Admin.P["password"] = password; Admin.Title = user;
        Admin.Acl.Add(FullAce(Admin));
        Root = New("Collection", Admin);
        Root.Title = "Root";
        Root.P["summary"] = "Top-level collection";
    }

    public static Ace FullAce(Obj who) => new Ace { Who = who, Grants = SixGrants.ToList() };

    public static DateTime Now()
    {
        var n = DateTime.UtcNow;
        return new DateTime(n.Ticks - n.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    public Obj New(string cls, Obj owner)
    {
        counters.TryGetValue(cls, out int n);
        counters[cls] = ++n;
        var o = new Obj { Cls = cls, Id = n, Owner = owner, ModifiedBy = owner, Created = Now() };
        o.Modified = o.Created;
        if (owner != null) o.Acl.Add(FullAce(owner));
        All.Add(o);
        byHandle[o.Handle] = o;
        return o;
    }

    /// <summary>Schema spelling of a class name ("Document" is File); null when unknown.</summary>
    public static string CanonClass(string c) =>
        "Document".Equals(c, StringComparison.OrdinalIgnoreCase) ? "File" : Schema.Keys.FirstOrDefault(k => k.Equals(c, StringComparison.OrdinalIgnoreCase));

    /// <summary>"Class-N", or "Class-N/v" = version v of document Class-N; null when unknown.</summary>
    public Obj Find(string handle)
    {
        string[] parts = (handle ?? "").Split('/');
        int dash = parts[0].IndexOf('-');
        if (parts.Length > 2 || dash <= 0) return null;
        string cls = CanonClass(parts[0].Substring(0, dash));
        if (cls == null || !byHandle.TryGetValue(cls + parts[0].Substring(dash), out var o)) return null;
        if (parts.Length == 1) return o;
        return o.IsDoc && int.TryParse(parts[1], out int v) ? o.Versions.FirstOrDefault(x => x.VNum == v) : null;
    }

    /// <summary>True when b is a, or lies below a through Members.</summary>
    public static bool IsWithin(Obj b, Obj a) => b == a || a.Members.Any(m => IsWithin(b, m));

    public static void Link(Obj child, Obj parent) { parent.Members.Add(child); child.Parents.Add(parent); }
    public static void Unlink(Obj child, Obj parent) { parent.Members.Remove(child); child.Parents.Remove(parent); }

    /// <summary>Adds a new version (and its rendition) to document d.</summary>
    public Obj AddVersion(Obj d, byte[] data, string fileName, string contentType, string comment, Obj by)
    {
        var v = New("Version", by);
        v.Doc = d; v.VNum = ++d.LastVersion; v.Data = data ?? new byte[0];
        v.Title = d.Title;
        v.P["document"] = fileName ?? "";
        v.P["getcontenttype"] = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        if (!string.IsNullOrEmpty(comment)) v.P["revision_comments"] = comment;
        v.Acl = d.Acl.Select(a => a.Clone()).ToList();
        v.Rendition = New("Rendition", by);
        v.Rendition.Doc = v; v.Rendition.Title = v.P["document"];
        v.Rendition.P["document"] = v.P["document"];
        d.Versions.Add(v);
        d.Modified = v.Created; d.ModifiedBy = by;
        // max_versions > 0 keeps only that many of the newest versions
        if (int.TryParse(d.Get("max_versions"), out int max) && max > 0)
            while (d.Versions.Count > max) Destroy(d.Versions[0]);
        return v;
    }

    /// <summary>Removes an object for good, with whatever it leaves without a location.</summary>
    public void Destroy(Obj o)
    {
        if (!byHandle.Remove(o.Handle)) return;
        All.Remove(o);
        foreach (var p in o.Parents.ToList()) Unlink(o, p);
        foreach (var m in o.Members.ToList())
        {
            Unlink(m, o);
            if (!m.IsPrincipal && m.Parents.Count == 0) Destroy(m);
        }
        foreach (var v in o.Versions.ToList()) Destroy(v);
        if (o.Cls == "Version") { o.Doc.Versions.Remove(o); Destroy(o.Rendition); }
        if (o.IsPrincipal)
            foreach (var x in All)
            {
                x.Acl.RemoveAll(a => a.Who == o);
                if (x.LockOwner == o) x.LockOwner = null;
            }
    }

    public Obj FindUser(string username) =>
        All.FirstOrDefault(u => u.Cls == "User" && string.Equals(u.Get("username"), username?.Trim(), StringComparison.OrdinalIgnoreCase));

    // ---------------- schema ----------------
    // class -> label, base_class, then "name|label|type[|format]" per property (label and type may be left out)
    const string Common = "displayname|Title|String;entityowner|Owner|Handle;modified_by|Modified By|Handle;" +
        "creationdate|Created|Date|iso8601;getlastmodified|Modified|Date|rfc1123;parents|Locations|Handle;";
    const string Described = "summary|Summary|String;description|Description|String;keywords|Keywords|String;";
    const string Content = "document|Filename|String;getcontentlength|Size|Integer;getcontenttype|MIME Type|String;";
    const string DocProps = "versions|Versions|Handle;lockdiscovery|Lock|String;preferred_version_id|Preferred Version|String;" +
        "max_versions|Max Versions|Integer;highest_version_used|Highest Version|Integer;expiration_date|Expiration Date|Date|iso8601;";

    public static readonly Dictionary<string, string[]> Schema = new Dictionary<string, string[]>
    {
        ["Collection"] = new[] { "Collection", "Collection", Common + Described +
            "children|Children|Handle;memberlength|Items|Integer;sort_order|Sort Order|String;url|URL|String;" +
            "expiration_date|Expiration Date|Date|iso8601;logo|Logo|String;bg_image|Background Image|String" },
        ["File"] = new[] { "Document", "File", Common + Described + Content + DocProps +
            "author|Author|String;abstract|Abstract|String;document_tree|Document Tree|String;" +
            "original_filename|Original Filename|String;isPlaceholder|Placeholder|Boolean" },
        ["MailMessage"] = new[] { "Mail Message", "MailMessage", Common + Content + DocProps +
            "summary|Summary|String;subject|Subject|String;from|From|String;to|To|String;cc|Cc|String;messageID|Message ID|String;" +
            "replyTo|Reply To|String;inReplyTo|In Reply To|String;contentType|Content Type|String;postedDate|Posted|Date|iso8601;" +
            "received|Received|Date|iso8601;headers|Headers|String;body|Body|String;children|Attachments|Handle;" +
            "mail_message_tree|Message Tree|String;document_tree|Document Tree|String" },
        ["Version"] = new[] { "Version", "", Common + Content + "revision_comments|Comment|String;videntifier|Version Number|Integer" },
        ["Rendition"] = new[] { "Rendition", "", Common + Content },
        ["User"] = new[] { "User", "", Common + "username|User Name|String;password|Password|String;first_name|First Name|String;" +
            "last_name|Last Name|String;email|Email|String" },
        ["Group"] = new[] { "Group", "", Common + Described + "children|Members|Handle;memberlength|Items|Integer" },
    };

    public static IEnumerable<string[]> SchemaProps(string cls) => Schema.TryGetValue(cls, out var s)
        ? s[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('|')) : Enumerable.Empty<string[]>();

    public static XElement SchemaXml() => new XElement("schemata", new XElement("schemata_version", "1"),
        Schema.Select(kv => new XElement("classschema", new XAttribute("name", kv.Key), new XElement("label", kv.Value[0]),
            kv.Value[1] == "" ? null : new XElement("base_class", kv.Value[1]),
            SchemaProps(kv.Key).Select(f => new XElement("propschema", new XElement("name", f[0]), f.Length > 1 ? new XElement("label", f[1]) : null,
                f.Length > 2 ? new XElement("type", f[2]) : null, f.Length > 3 ? new XElement("default", new XAttribute("format", f[3])) : null,
                f[0] == "username" || f[0] == "displayname" ? new XElement("required") : null,
                new XElement("searchable"), new XElement("help"))))));
}
