// Stand-in for the document server (used for running and testing DorsaZo here): HTTP front end, sessions, routing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace DocServer;

/// <summary>
/// Serves the XML-over-HTTP protocol the client speaks, on http://127.0.0.1:PORT/ only.
/// Requests are "BASE dscgi/ds.py/VERB/..." or "BASE dsweb/VERB/..."; BASE may be any path prefix.
/// </summary>
public partial class Server : IDisposable
{
    /// <summary>Response header carrying a handle (the user at login, a new object at creation); the client reads this name.</summary>
    public const string HandleHeader = "DocuShare-handle";
    public const string Realm = "DocServer";

    public int Port { get; }
    public string BaseUrl => "http://127.0.0.1:" + Port + "/";
    public Store Store { get; }
    /// <summary>When set, one line per request is written here.</summary>
    public TextWriter Log { get => log; set => log = value == null ? null : TextWriter.Synchronized(value); }
    TextWriter log;

    readonly string webUser, webPassword;
    readonly Dictionary<string, Obj> sessions = new Dictionary<string, Obj>();
    readonly DateTime started = Store.Now();
    HttpListener listener;
    Thread loop;

    /// <summary>user/password: the account that exists from the start. webUser/webPassword: turn on HTTP Basic authentication.</summary>
    public Server(int port, string user, string password, string webUser = null, string webPassword = null)
    {
        Port = port;
        Store = new Store(user, password);
        this.webUser = webUser;
        this.webPassword = webPassword;
    }

    /// <summary>A TCP port on 127.0.0.1 that is free right now.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Start()
    {
        listener = new HttpListener();
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        var l = listener;
        loop = new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }) { IsBackground = true, Name = "DocServer" };
        loop.Start();
    }

    public void Stop()
    {
        var l = listener;
        listener = null;
        if (l == null) return;
        try { l.Stop(); l.Close(); } catch (Exception) { }
        loop.Join(2000);
    }

    public void Dispose() => Stop();

    // ---------------- replies ----------------
    internal class Reply
    {
        public int Code = 200;
        public string Type = "text/xml; charset=utf-8";
        public byte[] Body = new byte[0];
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public Reply With(string name, string value) { Headers.Add(new KeyValuePair<string, string>(name, value)); return this; }
    }

    /// <summary>Thrown by handlers; becomes an HTML error reply with this status.</summary>
    internal class Fail : Exception { public readonly int Code; public Fail(int code, string message) : base(message) => Code = code; }

    internal Obj Need(string handle) => Store.Find(handle) ?? throw new Fail(404, "No such object: " + handle);

    static readonly Dictionary<int, string> Reasons = new Dictionary<int, string>
    {
        [200] = "OK", [201] = "Created", [207] = "Multi-Status", [400] = "Bad Request", [401] = "Unauthorized",
        [403] = "Forbidden", [404] = "Not Found", [405] = "Method Not Allowed", [409] = "Conflict", [500] = "Internal Server Error",
    };

    internal static string Status(int code) => "HTTP/1.1 " + code + " " + Reasons[code];

    internal static Reply Xml(XElement root, int code = 200) => new Reply
    {
        Code = code,
        Body = new UTF8Encoding(false).GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + root.ToString(SaveOptions.DisableFormatting)),
    };

    internal static Reply Html(string title, string inner, int code = 200) => new Reply
    {
        Code = code,
        Type = "text/html; charset=utf-8",
        Body = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) +
            "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + inner + "</body></html>"),
    };

    internal static Reply Err(int code, string message) => Html(Status(code).Substring(9), "<p>" + WebUtility.HtmlEncode(message) + "</p>", code);

    void Serve(HttpListenerContext ctx)
    {
        var rq = ctx.Request;
        var rs = ctx.Response;
        Reply r;
        try
        {
            var ms = new MemoryStream();
            rq.InputStream.CopyTo(ms);
            if (webUser != null && !BasicOk(rq.Headers["Authorization"]))
                r = Err(401, "Web sign-in required").With("WWW-Authenticate", "Basic realm=\"" + Realm + "\"");
            else
                lock (Store) r = Dispatch(rq, ms.ToArray());
        }
        catch (Fail f) { r = Err(f.Code, f.Message); }
        catch (Exception e) { r = Err(500, e.GetType().Name + ": " + e.Message); }
        try
        {
            rs.StatusCode = r.Code;
            rs.StatusDescription = Reasons[r.Code];
            rs.Headers["Date"] = DateTime.UtcNow.ToString("r");   // the client fails any reply without one
            foreach (var h in r.Headers) rs.AddHeader(h.Key, h.Value);
            rs.ContentType = r.Type;
            rs.ContentLength64 = r.Body.Length;
            rs.OutputStream.Write(r.Body, 0, r.Body.Length);
            rs.Close();
        }
        catch (Exception) { }
        Log?.WriteLine(rq.HttpMethod + " " + rq.Url.PathAndQuery + " -> " + r.Code);
    }

    bool BasicOk(string auth)
    {
        if (auth == null || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())) == webUser + ":" + webPassword; }
        catch (FormatException) { return false; }
    }

    // ---------------- routing ----------------
    Reply Dispatch(HttpListenerRequest rq, byte[] body)
    {
        string path = rq.Url.AbsolutePath, rest = null, viewBase = path + "dsweb/View/";
        foreach (string prefix in new[] { "/dscgi/ds.py/", "/dsweb/" })
        {
            int i = path.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) { rest = path.Substring(i + prefix.Length); viewBase = path.Substring(0, i) + "/dsweb/View/"; break; }
        }
        if (rest == null && !path.EndsWith("/")) return Err(404, "Unknown address " + path);
        string[] seg = (rest ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        string verb = seg.Length == 0 ? "VIEW" : seg[0].ToUpperInvariant();
        string handle = string.Join("/", seg.Skip(1));
        if (verb == "LOGIN") return Login(body);
        if (verb == "VIEW") return View(handle, viewBase);

        var m = Regex.Match(rq.Headers["Cookie"] ?? "", @"\bsession=([0-9a-f]+)");
        if (!m.Success || !sessions.TryGetValue(m.Groups[1].Value, out Obj user))
            return Err(401, "Not logged in (missing or unknown session cookie)");
        switch (verb)
        {
            case "PROPFIND": return PropFind(handle, rq.Headers["Depth"], body);
            case "PROPPATCH": return PropPatch(handle, body, user);
            case "MKCOL": return MkCol(seg, body, user);
            case "MKUSR": return MkUser(body, user);
            case "MKGRP": return MkGroup(body, user);
            case "APPLYUPLOAD": return Upload(seg, rq.ContentType, body, user);
            case "GET":
            case "GETVERSION": return GetContent(handle, false, user);
            case "CHECKOUT": return GetContent(handle, true, user);
            case "LOCK": return Lock(handle, user, true);
            case "UNLOCK": return Lock(handle, user, false);
            case "DELETE": return Delete(handle, rq.Headers["FROM"], user);
            case "COPY": return Copy(handle, rq.Headers["DESTINATION"], user);
            case "MOVE": return Move(handle, rq.Headers["SOURCE"], rq.Headers["DESTINATION"], user);
            case "SEARCH": return Search(handle, body);
            default: return Err(405, "Unknown command " + seg[0]);
        }
    }

    Reply Login(byte[] body)
    {
        var x = ParseXml(body);
        Obj u = Store.FindUser(x?.Descendants().FirstOrDefault(e => e.Name.LocalName == "username")?.Value);
        if (u == null || u.Get("password") != x.Descendants().FirstOrDefault(e => e.Name.LocalName == "password")?.Value)
            return Err(401, "Unknown user name or wrong password");
        string token = Guid.NewGuid().ToString("N");
        sessions[token] = u;
        return Xml(new XElement("authorization", new XElement("handle", Dsref(u))))
            .With("Set-Cookie", "session=" + token).With(HandleHeader, u.Handle);
    }

    internal static XElement ParseXml(byte[] body)
    {
        try { return XElement.Parse(Encoding.UTF8.GetString(body).TrimStart('\uFEFF')); }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>Browser page for "open": a collection's members (Home: the top-level collections) and an object's details.</summary>
    Reply View(string handle, string viewBase)
    {
        Obj o = handle == "" ? null : Need(handle);
        var sb = new StringBuilder();
        if (o != null)
        {
            sb.Append("<p>" + WebUtility.HtmlEncode(o.Get("summary") ?? "") + "</p><p>Owner: " + WebUtility.HtmlEncode(o.Owner?.Title ?? "") +
                "; modified " + Rfc(o.Modified) + "</p>");
            foreach (var v in o.Versions)
                sb.Append("<p>Version " + v.VNum + ": " + WebUtility.HtmlEncode(v.Get("document")) + ", " + v.Data.Length + " bytes</p>");
        }
        sb.Append("<ul>");
        foreach (var m in o?.Members ?? TopLevel())
            sb.Append("<li><a href=\"" + viewBase + m.Handle + "\">" + WebUtility.HtmlEncode(m.Title) + "</a> (" + m.Handle + ")</li>");
        return Html(o == null ? "Home" : o.Title + " (" + o.Handle + ")", sb.Append("</ul>").ToString());
    }

    internal IEnumerable<Obj> TopLevel() => Store.All.Where(c => c.Cls == "Collection" && c.Parents.Count == 0);
}
