// Stand-in for the document server (used for running and testing DorsaZo here): the SEARCH request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DocServer;

public partial class Server
{
    /*
     * SEARCH (format defined by this project; the client's DoSearch sends it):
     *   POST BASE dscgi/ds.py/SEARCH[/<collectionHandle>]   Depth: infinity   Content-Type: text/xml
     *   <search>
     *     <select><prop><displayname/><handle/>...</prop></select>
     *     <where>
     *       <compare name="title" op="eq"><value><![CDATA[Report]]></value><value>...</value></compare>
     *       ...
     *     </where>
     *   </search>
     * op: eq ne lt le gt ge. Values of one compare are OR'ed (ne: none may match); compares are AND'ed.
     * Scope: everything below the collection in the URL (depth infinity), or every object when there is none.
     * Modifier names: max_hits (hit limit), entity / object_type (class names; default File), title (displayname
     * contains), contains (displayname, summary, description or text content contains), file (file name contains),
     * owner / modified_by (username), created_from / created_to / modified_from / modified_to (dates),
     * scope (a collection handle replaces the URL's). Values with * or ? are wildcard patterns.
     * Any other name is a property: numbers compare as numbers, dates as dates, else case-insensitive text.
     * Reply: a PROPFIND-shaped multistatus, one response per hit with the selected properties; no hits = <multistatus/>.
     */
    Reply Search(string handle, byte[] body)
    {
        var x = ParseXml(body);
        if (x == null) return Err(400, "Body is not XML");
        List<string> select = PropNames(x.Elements().FirstOrDefault(e => e.Name.LocalName == "select"))
                              ?? new List<string> { "handle", "displayname" };
        var compares = x.Descendants().Where(e => e.Name.LocalName == "compare").Select(c => new Cmp
        {
            Name = (string)c.Attribute("name") ?? "",
            Op = ((string)c.Attribute("op") ?? "eq").ToLowerInvariant(),
            Values = c.Elements().Where(v => v.Name.LocalName == "value").Select(v => v.Value).ToList(),
        }).ToList();
        if (compares.Any(c => !Ops.Contains(c.Op))) return Err(400, "Unknown operator");

        foreach (var s in compares.Where(c => Is(c, "scope")).SelectMany(c => c.Values))
            if (Store.Find(s.Trim()) != null) handle = s.Trim();
        List<Obj> scope;
        if (string.IsNullOrEmpty(handle)) scope = Store.All.ToList();
        else
        {
            scope = new List<Obj>();
            foreach (var m in Need(handle).Members) Below(m, scope);
        }
        if (!compares.Any(c => Is(c, "entity") || Is(c, "object_type")))
            compares.Add(new Cmp { Name = "entity", Op = "eq", Values = new List<string> { "File" } });
        int max = int.MaxValue;
        foreach (var v in compares.Where(c => Is(c, "max_hits")).SelectMany(c => c.Values))
            if (int.TryParse(v, out int n) && n > 0) max = Math.Min(max, n);

        var tests = compares.Where(c => !Is(c, "max_hits") && !Is(c, "scope")).ToList();
        var hits = scope.Where(o => tests.All(c => Matches(o, c))).Take(max);
        return Multistatus(hits.Select(o => Response(o, select)));
    }

    class Cmp { public string Name, Op; public List<string> Values; }
    static readonly string[] Ops = { "eq", "ne", "lt", "le", "gt", "ge" };
    static bool Is(Cmp c, string name) => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>o and everything reachable below it: members, versions, renditions.</summary>
    static void Below(Obj o, List<Obj> list)
    {
        if (list.Contains(o)) return;
        list.Add(o);
        foreach (var m in o.Members) Below(m, list);
        foreach (var v in o.Versions) { Below(v, list); if (v.Rendition != null) Below(v.Rendition, list); }
    }

    static bool Matches(Obj o, Cmp c)
    {
        bool neg = c.Op == "ne";
        string op = neg ? "eq" : c.Op;
        bool any = c.Values.Any(v => Test(o, c.Name.ToLowerInvariant(), op, v));
        return neg ? !any : any;
    }

    static bool Test(Obj o, string name, string op, string v)
    {
        switch (name)
        {
            case "entity":
            case "object_type": return Store.CanonClass(v.Trim()) == o.Cls;
            case "title": return Text(o.Title, op, v, true);
            case "file": return Text(o.ContentVersion?.Get("document"), op, v, true);
            case "contains":
                return new[] { o.Title, o.Get("summary"), o.Get("description"), Content(o) }.Any(t => Text(t, "eq", v, true));
            case "owner": return IsUser(o.Owner, v);
            case "modified_by": return IsUser(o.ModifiedBy, v);
            case "created_from": return Compare(Iso(o.Created), "ge", v);
            case "created_to": return Compare(Iso(o.Created), "le", v);
            case "modified_from": return Compare(Iso(o.Modified), "ge", v);
            case "modified_to": return Compare(Iso(o.Modified), "le", v);
        }
        XElement e = Prop(o, name);
        return e != null && Compare(e.Value, op, v);
    }

    static bool IsUser(Obj u, string v) => u != null &&
        (string.Equals(u.Get("username"), v.Trim(), StringComparison.OrdinalIgnoreCase) || u.Handle.Equals(v.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The newest content as text, when it looks like text.</summary>
    static string Content(Obj o)
    {
        byte[] d = o.ContentVersion?.Data;
        return d == null || Array.IndexOf(d, (byte)0) >= 0 ? null : Encoding.UTF8.GetString(d);
    }

    static bool Wild(string v) => v.IndexOf('*') >= 0 || v.IndexOf('?') >= 0;

    static bool WildMatch(string s, string pattern) =>
        Regex.IsMatch(s, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Text test: eq = contains (or equals), or wildcard match; other ops order case-insensitively.</summary>
    static bool Text(string s, string op, string v, bool contains)
    {
        if (s == null) return false;
        if (op == "eq")
            return Wild(v) ? WildMatch(s, v)
                 : contains ? s.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0
                 : s.Equals(v, StringComparison.OrdinalIgnoreCase);
        return Order(string.Compare(s, v, StringComparison.OrdinalIgnoreCase), op);
    }

    static bool Order(int c, string op) =>
        op == "eq" ? c == 0 : op == "lt" ? c < 0 : op == "le" ? c <= 0 : op == "gt" ? c > 0 : op == "ge" ? c >= 0 : c != 0;

    const DateTimeStyles Local = DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal;

    /// <summary>Property value against a search value: as numbers, else as dates, else as text.</summary>
    static bool Compare(string s, string op, string v)
    {
        v = v.Trim();
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) &&
            double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
            return Order(a.CompareTo(b), op);
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, Local, out DateTime da) &&
            DateTime.TryParse(v, CultureInfo.InvariantCulture, Local, out DateTime db))
            // a value without a time of day compares whole (local) days
            return v.IndexOf(':') < 0 ? Order(da.ToLocalTime().Date.CompareTo(db.ToLocalTime().Date), op) : Order(da.CompareTo(db), op);
        return Text(s, op, v, false);
    }
}
