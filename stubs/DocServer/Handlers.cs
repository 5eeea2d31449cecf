// Stand-in for the document server (used for running and testing DorsaZo here): request handlers and property rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DocServer;

public partial class Server
{
    // ---------------- property rendering ----------------
    internal static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    internal static string Rfc(DateTime d) => d.ToString("r", CultureInfo.InvariantCulture);

    static XElement X(string name, params object[] content) => new XElement(name, content);
    /// <summary>A text element, without characters XML cannot carry.</summary>
    static XElement E(string name, object text) =>
        X(name, new string(Convert.ToString(text, CultureInfo.InvariantCulture).Where(XmlConvert.IsXmlChar).ToArray()));
    internal static XElement Dsref(Obj o) => X("dsref", new XAttribute("handle", o.Handle), E("displayname", o.Title));
    static XElement Values(string name, string raw, char sep) =>
        X(name, raw.Split(sep).Select(v => v.Trim()).Where(v => v != "").Select(v => E("value", v)));

    /// <summary>Computed properties: never written by PROPPATCH (403) and ignored at creation.</summary>
    static readonly HashSet<string> ReadOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "handle", "href", "parents", "children", "memberlength", "versions", "document_tree", "mail_message_tree",
        "lockdiscovery", "document", "getcontentlength", "getcontenttype", "creationdate", "getlastmodified",
        "entityowner", "modified_by", "videntifier", "preferred_version_id", "highest_version_used", "schemata",
    };

    /// <summary>Property n of o as an element named n, or null when o has no such property.</summary>
    internal static XElement Prop(Obj o, string n)
    {
        Obj cv = o.ContentVersion;
        switch (n.ToLowerInvariant())
        {
            case "handle": return X(n, Dsref(o));
            case "displayname":
            case "title": return E(n, o.Title);
            case "entityowner": return o.Owner == null ? null : X(n, Dsref(o.Owner));
            case "modified_by": return o.ModifiedBy == null ? null : X(n, Dsref(o.ModifiedBy));
            case "creationdate": return E(n, Iso(o.Created));
            case "getlastmodified": return E(n, Rfc(o.Modified));
            case "parents": return X(n, (o.Cls == "Version" || o.Cls == "Rendition" ? new List<Obj> { o.Doc } : o.Parents).Select(Dsref));
            case "children": return o.IsContainer || o.Cls == "MailMessage" ? X(n, o.Members.Select(Dsref)) : null;
            case "memberlength": return o.IsContainer ? E(n, o.Members.Count) : null;
            case "acl": return X(n, o.Acl.Select(a => X("ace", X("principal", Dsref(a.Who)), X("grant", a.Grants.Select(g => X(g))))));
            case "lockdiscovery":
                return !o.IsDoc ? null : X(n, o.LockOwner == null ? null : X("activelock", X("locktype", X("write")),
                    X("lockscope", X("exclusive")), X("owner", Dsref(o.LockOwner))));
            case "document": return cv == null ? null : E(n, cv.Get("document"));
            case "getcontentlength": return cv == null ? null : E(n, cv.Data.Length);
            case "getcontenttype": return cv == null ? null : E(n, cv.Get("getcontenttype"));
            case "videntifier": return o.Cls == "Version" ? E(n, o.VNum) : null;
            case "preferred_version_id": return o.Preferred == null ? null : E(n, o.Preferred.Handle);
            case "highest_version_used": return o.IsDoc ? E(n, o.LastVersion) : null;
            case "versions":
                return !o.IsDoc ? null : X(n, o.Versions.Select(v => X("version", Dsref(v), E("videntifier", v.VNum),
                    E("date", Iso(v.Created)), E("comment", v.Get("revision_comments") ?? ""), X("modified_by", Dsref(v.Owner)),
                    E("document", v.Get("document")), E("getcontenttype", v.Get("getcontenttype")), E("getcontentlength", v.Data.Length))));
            case "document_tree":   // the newest version and its rendition are the preferred ones
                return !o.IsDoc ? null : X(n, o.Versions.Select(v => X(v == o.Preferred ? "preferred_version" : "version", X("handle", Dsref(v)),
                    X(v == o.Preferred ? "preferred_rendition" : "rendition", X("handle", Dsref(v.Rendition)), E("content_element", v.Get("document"))))));
            case "mail_message_tree":
                return o.Cls != "MailMessage" ? null : X(n, o.Members.Select(m => X("attachment-document", X("handle", Dsref(m)))));
            case "password": return null;
        }
        string val = o.Get(n);
        if (val == null) return null;
        switch (n.ToLowerInvariant())
        {
            case "to":
            case "cc":
            case "sort_order": return Values(n, val, ',');
            case "headers": return Values(n, val, '\n');
            default: return E(n, val);
        }
    }

    /// <summary>One multistatus response: the properties found in a 200 propstat (first), the others in a 404 one.</summary>
    static XElement Response(IEnumerable<string> names, Func<string, XElement> prop)
    {
        var found = X("prop");
        var missing = X("prop");
        foreach (string n in names)
        {
            XElement e = prop(n);
            if (e != null) found.Add(e); else missing.Add(X(n));
        }
        return X("response", found.HasElements ? Propstat(found, 200) : null, missing.HasElements ? Propstat(missing, 404) : null);
    }

    /// <summary>The selected properties of o; null names (allprop) = everything o can show.</summary>
    internal static XElement Response(Obj o, IEnumerable<string> names) =>
        Response(names ?? new[] { "handle", "acl" }.Concat(Store.SchemaProps(o.Cls).Select(f => f[0])).Concat(o.P.Keys)
            .Where(k => k != "password").Distinct(StringComparer.OrdinalIgnoreCase).ToList(), n => Prop(o, n));

    static XElement Propstat(XElement prop, int code) => X("propstat", prop, E("status", Status(code)));
    static Reply Multistatus(IEnumerable<XElement> responses) => Xml(X("multistatus", responses), 207);

    /// <summary>Names of the children of the first &lt;prop&gt; element; null for allprop.</summary>
    static List<string> PropNames(XElement x)
    {
        if (x == null || x.Descendants().Any(e => e.Name.LocalName == "allprop")) return null;
        var prop = x.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "prop");
        return prop?.Elements().Select(e => e.Name.LocalName).ToList() ?? new List<string>();
    }

    static XElement Only(string element, Obj o) => X(element, X("handle", Dsref(o)));

    // ---------------- PROPFIND ----------------
    Reply PropFind(string handle, string depth, byte[] body)
    {
        var names = PropNames(ParseXml(body));
        if (handle.Equals("Server", StringComparison.OrdinalIgnoreCase)) return ServerProps(names);
        depth = (depth ?? "0").Trim().ToLowerInvariant();   // no Depth header = 0
        var list = new List<Obj>();
        if (handle == "")   // Home: the top-level collections
            foreach (var top in TopLevel()) { if (depth == "infinity") Collect(top, list); else list.Add(top); }
        else
        {
            Obj o = Need(handle);
            if (o.IsContainer && depth != "0") foreach (var m in o.Members) { if (depth == "infinity") Collect(m, list); else list.Add(m); }
            if (!list.Contains(o)) list.Add(o);   // a container comes after its members; anything else is alone
        }
        return Multistatus(list.Select(o => Response(o, names)));
    }

    /// <summary>o and everything below it (through containers), each once.</summary>
    static void Collect(Obj o, List<Obj> list)
    {
        if (list.Contains(o)) return;
        list.Add(o);
        if (o.IsContainer) foreach (var m in o.Members) Collect(m, list);
    }

    Reply ServerProps(List<string> names) => Multistatus(new[] { Response(names ?? new List<string> { "version", "buildnumber", "edition" }, n =>
    {
        switch (n)
        {
            case "schemata": return Store.SchemaXml();
            case "version": return E(n, "7.5.0");
            case "buildnumber": return E(n, "1");
            case "edition": return E(n, "Stand-in");
            case "patchesinstalled": return E(n, "");
            case "read_only": return E(n, "0");
            case "objectcount": return E(n, Store.All.Count);
            case "clientlicense":
                return X(n, X("effectivedates", E("start", Iso(started).TrimEnd('Z')), E("end", Iso(started.AddYears(10)).TrimEnd('Z'))));
            default: return null;
        }
    }) });

    // ---------------- PROPPATCH and property writes ----------------
    static bool LockedByOther(Obj o, Obj user) => o.LockTarget?.LockOwner is Obj l && l != user;

    /// <summary>Writes one property (null or empty value = remove it); returns the propstat code.</summary>
    int SetProp(Obj o, string name, XElement value)
    {
        string k = name.Equals("title", StringComparison.OrdinalIgnoreCase) ? "displayname" : name, lk = k.ToLowerInvariant(), v = value?.Value ?? "";
        if (lk == "acl") return SetAcl(o, value);
        if (ReadOnly.Contains(k) || (lk == "password" || lk == "username") && o.Cls != "User") return 403;
        if (lk == "displayname" && v.Trim() == "" || lk == "username" && (v.Trim() == "" || Store.FindUser(v) is Obj other && other != o)) return 409;
        if (v == "") o.P.Remove(k);
        else if (lk == "displayname") o.Title = v;
        else o.P[o.P.Keys.FirstOrDefault(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)) ?? k] = v;
        return 200;
    }

    /// <summary>The whole access list at once; aces without grants are dropped.</summary>
    int SetAcl(Obj o, XElement acl)
    {
        var aces = new List<Ace>();
        foreach (var ace in acl?.Elements().Where(e => e.Name.LocalName == "ace") ?? Enumerable.Empty<XElement>())
        {
            Obj who = Store.Find(ace.Descendants().FirstOrDefault(e => e.Name.LocalName == "dsref")?.Attribute("handle")?.Value);
            if (who == null || !who.IsPrincipal) return 409;
            var grants = ace.Elements().Where(e => e.Name.LocalName == "grant").SelectMany(g => g.Elements()).Select(g => g.Name.LocalName);
            if (aces.FirstOrDefault(a => a.Who == who) is Ace same) same.Grants = same.Grants.Union(grants).ToList();
            else aces.Add(new Ace { Who = who, Grants = grants.Distinct().ToList() });
        }
        o.Acl = aces.Where(a => a.Grants.Count > 0).ToList();
        return 200;
    }

    Reply PropPatch(string handle, byte[] body, Obj user)
    {
        Obj o = Need(handle);
        if (LockedByOther(o, user)) return Err(409, handle + " is locked by another user");
        var x = ParseXml(body) ?? throw new Fail(400, "Body is not XML");
        var results = new List<KeyValuePair<string, int>>();
        foreach (var op in x.Elements().Where(e => e.Name.LocalName == "set" || e.Name.LocalName == "remove"))
            foreach (var p in op.Elements().Where(e => e.Name.LocalName == "prop").SelectMany(e => e.Elements()))
                results.Add(new KeyValuePair<string, int>(p.Name.LocalName, SetProp(o, p.Name.LocalName, op.Name.LocalName == "set" ? p : null)));
        if (results.Any(r => r.Value == 200)) { o.Modified = Store.Now(); o.ModifiedBy = user; }
        var resp = X("response", results.GroupBy(r => r.Value).Select(g => Propstat(X("prop", g.Select(r => X(r.Key))), g.Key)));
        if (!resp.HasElements) resp.Add(Propstat(X("prop"), 200));   // the client wants at least one propstat
        return Multistatus(new[] { resp });
    }

    /// <summary>Properties given at creation (title means displayname); computed ones are ignored.</summary>
    void SetInitial(Obj o, IEnumerable<KeyValuePair<string, string>> props)
    {
        foreach (var kv in props)
            if (!ReadOnly.Contains(kv.Key) && !kv.Key.Equals("acl", StringComparison.OrdinalIgnoreCase) && kv.Value != "") SetProp(o, kv.Key, E("v", kv.Value));
    }

    static List<KeyValuePair<string, string>> BodyProps(byte[] body) =>
        ParseXml(body)?.Descendants().Where(e => e.Name.LocalName == "prop").Take(1).SelectMany(p => p.Elements())
            .Select(e => new KeyValuePair<string, string>(e.Name.LocalName, e.Value)).ToList() ?? new List<KeyValuePair<string, string>>();

    /// <summary>A new object gets its parent's access list, and full rights for its creator; the parent counts as modified.</summary>
    static void Place(Obj o, Obj parent, Obj user)
    {
        o.Acl = parent.Acl.Where(a => a.Who != user).Select(a => a.Clone()).ToList();
        o.Acl.Insert(0, Store.FullAce(user));
        Store.Link(o, parent);
        parent.Modified = o.Created; parent.ModifiedBy = user;
    }

    static Reply Created(Obj o, XElement body) =>
        Xml(body ?? X("prop", E("displayname", o.Title), X("handle", Dsref(o))), 201).With(HandleHeader, o.Handle);

    // ---------------- MKCOL, MKUSR, MKGRP ----------------
    Reply MkCol(string[] seg, byte[] body, Obj user)
    {
        Obj parent = Need(seg.Length > 1 ? seg[1] : "");
        if (parent.Cls != "Collection") return Err(409, parent.Handle + " is not a collection");
        if (seg.Length > 2 && Store.CanonClass(seg[2]) != "Collection") return Err(400, "Not a collection class: " + seg[2]);
        var c = Store.New("Collection", user);
        c.Title = "New Collection";
        SetInitial(c, BodyProps(body));
        Place(c, parent, user);
        return Created(c, null);
    }

    Reply MkUser(byte[] body, Obj user)
    {
        var props = BodyProps(body);
        string name = props.FirstOrDefault(p => p.Key == "username").Value;
        if (string.IsNullOrWhiteSpace(name)) return Err(400, "username is required");
        if (Store.FindUser(name) != null) return Err(409, "User name already taken: " + name);
        var u = Store.New("User", user);
        SetInitial(u, props);
        string full = ((u.Get("first_name") ?? "") + " " + (u.Get("last_name") ?? "")).Trim();
        if (u.Get("displayname") == null) u.Title = full != "" ? full : name;
        u.Acl.Add(Store.FullAce(u));
        return Created(u, null);
    }

    Reply MkGroup(byte[] body, Obj user)
    {
        var props = BodyProps(body);
        if (!props.Any(p => (p.Key == "displayname" || p.Key == "title") && p.Value.Trim() != "")) return Err(400, "displayname is required");
        var g = Store.New("Group", user);
        SetInitial(g, props);
        return Created(g, null);
    }

    // ---------------- ApplyUpload ----------------
    class Part { public string Name, FileName, Type; public byte[] Data; }

    static List<Part> Multipart(string contentType, byte[] body)
    {
        var parts = new List<Part>();
        var m = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
        var latin = Encoding.GetEncoding(28591);   // one char per byte, so content survives the string round trip
        foreach (string chunk in ("\r\n" + latin.GetString(body)).Split(new[] { "\r\n--" + m.Groups[1].Value }, StringSplitOptions.None).Skip(1))
        {
            int h = chunk.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (!m.Success || chunk.StartsWith("--") || h < 0) continue;
            string head = Encoding.UTF8.GetString(latin.GetBytes(chunk.Substring(0, h)));
            var fn = Regex.Match(head, "\\bfilename=\"([^\"]*)\"");
            parts.Add(new Part
            {
                Name = Regex.Match(head, "\\bname=\"([^\"]*)\"").Groups[1].Value,
                FileName = fn.Success ? fn.Groups[1].Value : null,
                Type = Regex.Match(head, "(?im)^Content-Type:\\s*(.+?)\\s*$").Groups[1].Value,
                Data = latin.GetBytes(chunk.Substring(h + 4)),
            });
        }
        return parts;
    }

    static readonly string[] FormOnly = { "parent", "file1", "file1_name", "file1_comment", "title" };

    /// <summary>To a collection: a new document (class File unless the URL names MailMessage). To a document: a new version.</summary>
    Reply Upload(string[] seg, string contentType, byte[] body, Obj user)
    {
        bool numbered = seg.Length > 2 && seg[2].All(char.IsDigit);   // ApplyUpload/File-N/v
        Obj target = Need(seg.Length < 2 ? "" : numbered ? seg[1] + "/" + seg[2] : seg[1]);
        target = target.Cls == "Version" ? target.Doc : target;
        var parts = Multipart(contentType, body);
        Part file = parts.FirstOrDefault(p => p.Name == "file1") ?? parts.FirstOrDefault(p => p.FileName != null)
            ?? throw new Fail(400, "No file1 part in the upload");
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parts.Where(p => p != file && p.Name != "")) fields[p.Name] = Encoding.UTF8.GetString(p.Data);
        fields.TryGetValue("file1_name", out string formName);
        fields.TryGetValue("file1_comment", out string comment);
        string fileName = string.IsNullOrEmpty(file.FileName) ? formName ?? "upload" : file.FileName;
        var extra = fields.Where(kv => !FormOnly.Contains(kv.Key.ToLowerInvariant())).ToList();

        if (target.IsDoc)
        {
            if (LockedByOther(target, user)) return Err(409, target.Handle + " is locked by another user");
            SetInitial(target, extra);
            Obj v = Store.AddVersion(target, file.Data, fileName, file.Type, comment, user);
            return Xml(X("preferred_version", X("handle", Dsref(v)), E("videntifier", v.VNum), Only("document", target)), 201).With(HandleHeader, v.Handle);
        }
        if (target.Cls != "Collection") return Err(409, target.Handle + " is neither a collection nor a document");
        string cls = seg.Length > 2 && !numbered ? Store.CanonClass(seg[2]) : "File";
        if (cls != "File" && cls != "MailMessage") return Err(400, "Not a document class: " + seg[2]);
        var d = Store.New(cls, user);
        d.Title = fields.TryGetValue("title", out string t) && t.Trim() != "" ? t : formName ?? fileName;
        SetInitial(d, extra);
        if (cls == "MailMessage") ReadMailHeaders(d, file.Data);
        Place(d, target, user);
        Obj first = Store.AddVersion(d, file.Data, fileName, file.Type, comment, user);
        return Created(d, X("propstat", X("prop", E("displayname", d.Title), X("handle", Dsref(d)), X("preferred_version", X("handle", Dsref(first)), E("videntifier", 1))),
            E("status", "HTTP/1.1 200 OK")));
    }

    /// <summary>Fills unset mail properties from the RFC 822 header block at the start of the content.</summary>
    static void ReadMailHeaders(Obj d, byte[] data)
    {
        string text = Encoding.UTF8.GetString(data).Replace("\r\n", "\n");
        int end = text.IndexOf("\n\n", StringComparison.Ordinal);
        if (end < 0 || !Regex.IsMatch(text.Substring(0, end), "^([!-9;-~]+:.*|[ \t].*)(\n([!-9;-~]+:.*|[ \t].*))*$")) return;
        var headers = Regex.Split(text.Substring(0, end), "\n(?![ \t])").Select(h => Regex.Replace(h, "\n[ \t]+", " ")).ToList();
        var map = new Dictionary<string, string> { ["from"] = "from", ["to"] = "to", ["cc"] = "cc", ["subject"] = "subject",
            ["message-id"] = "messageID", ["reply-to"] = "replyTo", ["in-reply-to"] = "inReplyTo", ["content-type"] = "contentType", ["date"] = "postedDate" };
        foreach (string[] kv in headers.Select(h => h.Split(new[] { ':' }, 2)))
            if (map.TryGetValue(kv[0].Trim().ToLowerInvariant(), out string prop) && d.Get(prop) == null)
                d.P[prop] = prop == "postedDate" && DateTime.TryParse(kv[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dt)
                    ? Iso(dt) : kv[1].Trim();
        if (d.Get("headers") == null) d.P["headers"] = string.Join("\n", headers);
        if (d.Get("body") == null) d.P["body"] = text.Substring(end + 2);
        if (d.Get("received") == null) d.P["received"] = Iso(d.Created);
    }

    // ---------------- Get, GetVersion, CheckOut, Lock, Unlock ----------------
    Reply GetContent(string handle, bool checkOut, Obj user)
    {
        Obj o = Need(handle);
        Obj cv = o.ContentVersion ?? throw new Fail(400, handle + " has no content");
        if (checkOut && LockedByOther(o, user)) return Err(409, handle + " is locked by another user");
        if (checkOut) o.LockTarget.LockOwner = user;
        return new Reply { Body = cv.Data, Type = cv.Get("getcontenttype") }
            .With("Content-Disposition", "attachment; filename=\"" + cv.Get("document").Replace("\"", "") + "\"");
    }

    Reply Lock(string handle, Obj user, bool on)
    {
        Obj d = Need(handle).LockTarget ?? throw new Fail(400, handle + " is not a document");
        if (LockedByOther(d, user)) return Err(409, handle + " is locked by another user");
        d.LockOwner = on ? user : null;
        return Xml(X("prop", Prop(d, "lockdiscovery")));
    }

    // ---------------- Delete, COPY, MOVE ----------------
    /// <summary>Without FROM: destroy. With FROM: take the object out of that container only.</summary>
    Reply Delete(string handle, string from, Obj user)
    {
        Obj o = Need(handle);
        if (!string.IsNullOrEmpty(from))
        {
            Obj p = Need(from);
            if (!p.Members.Contains(o)) return Err(409, handle + " is not in " + from);
            if (!o.IsPrincipal && o.Parents.Count < 2) return Err(409, from + " is the only location of " + handle + "; delete it instead");
            Store.Unlink(o, p);
            p.Modified = Store.Now(); p.ModifiedBy = user;
            return Xml(Only("prop", o));
        }
        if (LockedByOther(o, user)) return Err(409, handle + " is locked by another user");
        if (o.Cls == "Rendition") return Err(409, "A rendition goes only with its version");
        if (o.Cls == "Version" && o.Doc.Versions.Count < 2) return Err(409, "The only version of a document cannot be deleted");
        var reply = Xml(Only("prop", o));
        foreach (var p in o.Cls == "Version" ? new List<Obj> { o.Doc } : o.Parents) { p.Modified = Store.Now(); p.ModifiedBy = user; }
        Store.Destroy(o);
        foreach (var k in sessions.Where(kv => kv.Value == o).Select(kv => kv.Key).ToList()) sessions.Remove(k);
        return reply;
    }

    /// <summary>Null when container d may hold o, else why not.</summary>
    static string CannotHold(Obj d, Obj o) =>
        !(d.Cls == "Collection" ? o.Cls == "Collection" || o.IsDoc : d.Cls == "Group" ? o.IsPrincipal : d.Cls == "MailMessage" && o.Cls == "File")
            ? d.Handle + " cannot hold " + o.Handle
            : Store.IsWithin(d, o) ? d.Handle + " is " + o.Handle + " or lies inside it" : null;

    /// <summary>COPY adds the destination as one more location (collection, group, mail attachments); the object keeps its handle.</summary>
    Reply Copy(string handle, string dest, Obj user)
    {
        Obj o = Need(handle), d = Need(dest);
        string why = CannotHold(d, o) ?? (d.Members.Contains(o) ? handle + " is already in " + dest : null);
        if (why != null) return Err(409, why);
        Store.Link(o, d);
        d.Modified = Store.Now(); d.ModifiedBy = user;
        return Xml(Only("prop", o));
    }

    /// <summary>MOVE takes o out of SOURCE (or else out of its only location) and puts it in DESTINATION.</summary>
    Reply Move(string handle, string source, string dest, Obj user)
    {
        Obj o = Need(handle), d = Need(dest), s = Store.Find(source);
        Obj from = s != null && o.Parents.Contains(s) ? s : o.Parents.Count == 1 ? o.Parents[0] : null;
        if (from == null) return Err(409, "Cannot tell which location of " + handle + " to move from");
        string why = from == d ? null : CannotHold(d, o);
        if (why != null) return Err(409, why);
        Store.Unlink(o, from);
        if (!d.Members.Contains(o)) Store.Link(o, d);
        from.Modified = d.Modified = Store.Now(); from.ModifiedBy = d.ModifiedBy = user;
        return Xml(Only("prop", o));
    }
}
