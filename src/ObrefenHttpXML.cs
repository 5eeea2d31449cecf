/*
 * Implements a client for a server's XML-over-HTTP interface. An instance logs in once, keeps the
 * session cookie, the base URL and the negotiated protocol version, and then sends property
 * queries, searches, uploads, downloads, locks, property updates, creations, deletes, copies and
 * moves to paths under dscgi/ds.py. GetAuthToken must succeed first, because every other request
 * method refuses to run while AuthToken or DocuShareURL is empty. Each call builds a small XML or
 * multipart body, stamps the shared headers through SetSimpleWebRequest or SetMultipartWebRequest,
 * sends it and logs both sides to DiagnosticStream when one is set. A 2xx reply has its namespace
 * attributes removed by StripNameSpace before XPath reads it, and also refreshes LastDateHeader.
 * Failures come back as a null result plus errorMessage rather than as exceptions, and GetSchema
 * fills the class and property lookup tables through DecodeSchemata.
 */
using MimeTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorsaZo
{
    /// <summary>
    /// An instance carries one login session: the public fields below are both settings read by
    /// every request and results written by login and schema calls, so all requests made through
    /// one instance share the same cookie, base URL and protocol header.
    /// </summary>
    public class ObrefenHttpXML
    {
        /// <summary>
        /// Sent as the protocol-version request header on every call; a successful GetAuthToken
        /// replaces it with the first version the server lists, which may be lower than this
        /// default.
        /// </summary>
        public string DocuShareProtocol = "6.5.1";

        public int TxPacketSize = 16 * 1024; // 16K
        public int TxTimeout = 30 * 1000; // 30 seconds
        /// <summary>
        /// Set only by GetAuthToken, and only when the login reply carried a cookie; it always ends
        /// with a slash, so the URL builders that append paths produce exactly one separator.
        /// </summary>
        public string DocuShareURL;
        /// <summary>
        /// Holds the whole Set-Cookie header text from the login reply, attributes included, and is
        /// replayed unchanged as the Cookie header on every later request.
        /// </summary>
        public string AuthToken;
        public string UserHandle;
        public int UserIndex;
        public string UserName;
        /// <summary>
        /// Sent as the parent form field by DoPut and as the SOURCE header by DoMove; no code in
        /// this class assigns it, so it keeps whatever the caller last stored.
        /// </summary>
        public string CurrentCollection;
        /// <summary>
        /// Read by IsVersionOrNewer as a dot-separated version; no code in this class assigns it,
        /// so comparisons return false until the caller fills it.
        /// </summary>
        public string DocuShareVersion;
        public string DocuShareBuild;
        public string DocuShareEdition;
        public string DocuSharePatches;
        public string DocuShareLicensePeriod;
        public bool DocuShareIsReadOnly;
        public ICredentials WebCredentials; // HTTP authentication in front of the server (weblogin), sent with every request

        public enum PermissionEnum { Unknown = 0, Three = 3, Six = 6 }
        public PermissionEnum PermissionMode;

        private string _LastDateHeader;
        /// <summary>
        /// Server clock taken from the Date header of the last reply that set it, rewritten in one
        /// fixed month-first layout. Setting it also stamps LastDateClient from the local clock in
        /// the same layout, so the two values are always captured together and can be compared
        /// directly.
        /// </summary>
        public string LastDateHeader
        {
            get { return _LastDateHeader; }
            private set
            {
                // Accepts the raw Date header. A trailing zone word such as GMT ends in a letter,
                // so everything after the last space is dropped; a value already ending in a digit
                // is kept whole. An empty value fails on the last-character read before any
                // parsing is attempted.
                string dateHdr = value;
                // WebDAV has trailing time zone specifier, .NET doesn't
                if (!Char.IsDigit(dateHdr[dateHdr.Length-1]))
                    dateHdr = dateHdr.Substring(0, dateHdr.LastIndexOf(' '));

                DateTime dt;
                // Two layouts are tried in turn: month before day, then day before month, each
                // allowing a one-digit day and hour, with the invariant culture so English day and
                // month names parse whatever the machine locale. Only when both fail does the
                // setter throw ApplicationException, and the stored value is then left as it was.
                try
                {
                    dt = DateTime.ParseExact(dateHdr, "ddd, MMM d yyyy H:mm:ss",
                                            CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    try
                    {
                        dt = DateTime.ParseExact(dateHdr, "ddd, d MMM yyyy H:mm:ss",
                                                CultureInfo.InvariantCulture);
                    }
                    catch (Exception)   // catch not-expected DateTime.ParseExact
                    {
                        throw new ApplicationException("Cannot parse DocuShare Date http header value: "
                            + value);
                    }
                }
                // The stored text always has a two-digit day and a 24-hour two-digit hour, so
                // either accepted input layout ends up as the same month-first string.
                _LastDateHeader = dt.ToString("ddd, MMM dd yyyy HH:mm:ss");
                LastDateClient = DateTime.Now.ToString("ddd, MMM dd yyyy HH:mm:ss");
            }
        }
        public string LastDateClient { get; private set; }

        /// <summary>
        /// The schemata element from the last GetSchema call; DecodeSchemata reads its classschema
        /// children to build the lookup tables declared below.
        /// </summary>
        public XmlDocument Schema;
        /// <summary>
        /// Lookup tables keyed by lower-case text: ClarifyProperties maps "class.property" and
        /// "class.label" keys to the server's own property name, ClarifyClasses maps a lower-case
        /// class name to its real casing, and ClarifyLabels maps a lower-case class label to the
        /// class name. All stay null until GetSchema succeeds.
        /// </summary>
        public Dictionary<string, string> ClarifyProperties, ClarifyClasses, ClarifyLabels;
        /// <summary>
        /// Keyed by lower-case "class.property" only, never by label: the declared schema type and
        /// the default display format of each property that has one.
        /// </summary>
        public Dictionary<string, string> PropertyType, PropertyFormat;
        /// <summary>
        /// Class names grouped by their base class (Collection, File or MailMessage); the sets
        /// compare names ignoring case, so membership tests need no lower-casing.
        /// </summary>
        public HashSet<string> ClassCollection, ClassDocument, ClassMailMessage;

        /// <summary>
        /// Receives a timestamped trace of each request and reply; when null, every Log method
        /// returns at once. GetAuthToken overwrites it with its own argument, so logging is chosen
        /// per login.
        /// </summary>
        public StreamWriter DiagnosticStream;

        /// <summary>
        /// HTTPOK matches a status line such as "HTTP/1.1 204 No Content" and captures the
        /// three-digit 2xx code; DoPropPatch tests each propstat status text with it.
        /// </summary>
        public static readonly Regex HTTPOK = new Regex(@"^HTTP\S*\s+(2\d\d)\b");
        public static readonly Regex HTTP404 = new Regex(@"^HTTP\S*\s+404\b");
        /// <summary>
        /// Sent as the User-Agent header by both request-setup helpers.
        /// </summary>
        public static readonly string UserAgent = "DsAxess/4.0";

        public ObrefenHttpXML()
        {
        }


        /// <summary>
        /// Properties always asked for in a search before DoSearch adds the names being compared.
        /// ParsePropfind stores handle and displayname on the object itself rather than in its
        /// property table.
        /// </summary>
        private readonly HashSet<string> DefaultSearchRequestProps = new HashSet<string> {
                    "displayname", "handle", "summary", "creationdate", "getlastmodified",
                    "entityowner", "modified_by", "document", "getcontenttype",
                    "lockdiscovery", "getcontentlength", "memberlength" };


        /// <summary>
        /// One search condition: a property name, an operator and one or more values, where each
        /// value may itself be a comma-separated list that AddEntries splits. The class does not
        /// override equality, so two instances with equal fields are still distinct members of a
        /// HashSet.
        /// </summary>
        public class PropComparison
        {
            public string propName;
            /// <summary>
            /// Defaults to Equals, which DoSearch sends as op="eq".
            /// </summary>
            public TokenType oper = TokenType.Equals;
            public string[] propValues;
        }

        // *********** Connect to DocuShare server ************


        // Generic methods to encapsulate the basic mechanism for communicating
        // with DocuShare
        private void SetSimpleWebRequest(HttpWebRequest httpWebRequest, long length,
                                            string depth, string method,
                                            string contentType, string accept)
        {
            // ContentLength must equal the exact number of bytes the caller writes afterwards;
            // callers pass a UTF-8 byte count, the character count of a pure-ASCII body, or zero
            // for bodiless GETs.
            httpWebRequest.ContentLength = length;
            httpWebRequest.Method = method;
            // A null contentType leaves the header unset, which is how the GET-style calls send no
            // body type.
            if (contentType != null) httpWebRequest.ContentType = contentType;
            httpWebRequest.Accept = accept;

            // common headers
            if (!String.IsNullOrEmpty(AuthToken)) httpWebRequest.Headers.Set("Cookie", AuthToken);
            // PreAuthenticate makes the request send the web credentials without waiting for a 401
            // challenge once the URI space has been authenticated, in addition to the session
            // cookie set just above.
            if (WebCredentials != null) { httpWebRequest.Credentials = WebCredentials; httpWebRequest.PreAuthenticate = true; }

            // From DocuShare 6.5 XML/HTTP Access Guide
            //HTML files causing issue when there is no authorization token:
            //There are commands whose response will be html data ('GET' and 'PUT' are currently
            //the only supported commands which do this).  The only time html will be returned
            //is in the event of an error.  This is to allow the XML/HTTP admin to diagnose and
            //correct the error as quickly as possible.  The html data is the same as if the command
            //was sent through our generic HTML interface, so for instance, if you 'GET' an object with
            //an invalid handle, you'll get the error html page that you would have gotten had the same
            //'GET' command came from the HTML web site.
            //If you are seeing html data while using our XML/HTTP interface, it is because of an error
            //that needs correcting. 

            httpWebRequest.Headers.Set("Accept-Language", "en"); // english, please!

            // Carries DocuShareProtocol, which a successful login may have lowered to the first
            // version the server offered.
            httpWebRequest.Headers.Set("DocuShare-Version", DocuShareProtocol); // needed for ACLs

            // Depth: null sends no header at all, an empty string sends "0", and anything else is
            // sent as given. GetAuthToken and BaseSetProps pass "0", DoSearch "infinity",
            // DoPropFind its caller's value, and the remaining calls null.
            if (depth != null)
                httpWebRequest.Headers.Set("Depth",
                    String.IsNullOrEmpty(depth) ? "0" : depth);

            httpWebRequest.UserAgent = UserAgent;
        }
        /// <summary>
        /// Sets the same common headers as SetSimpleWebRequest but no ContentLength or Depth,
        /// because the multipart body is streamed and its length is not known beforehand. The
        /// boundary is the current tick count as a digit string, and the caller must use the
        /// returned value for every part separator and for the closing marker.
        /// </summary>
        private string SetMultipartWebRequest(HttpWebRequest httpWebRequest, string method,
                                            string accept)
        {
            httpWebRequest.Method = method;
            httpWebRequest.Accept = accept;
            if (!String.IsNullOrEmpty(AuthToken)) httpWebRequest.Headers.Set("Cookie", AuthToken);
            if (WebCredentials != null) { httpWebRequest.Credentials = WebCredentials; httpWebRequest.PreAuthenticate = true; }
            httpWebRequest.Headers.Set("Accept-Language", "en");
            httpWebRequest.Headers.Set("DocuShare-Version", DocuShareProtocol);
            httpWebRequest.UserAgent = UserAgent;
            string boundary = DateTime.Now.Ticks.ToString();
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            return boundary;
        }

        /// <summary>
        /// Logs in and returns the user handle from the reply's handle header, or null. On a 2xx
        /// reply it keeps the Set-Cookie value as AuthToken, adopts the server's protocol version
        /// and records the Date; DocuShareURL is stored only when a cookie came back. statusCode
        /// stays Unused (306) when no reply was read, and any exception's full text is returned in
        /// errorMessage.
        /// </summary>
        public string GetAuthToken(string docuShareURL,
                                    string username, string password, string domain,
                                    StreamWriter diagnosticStream, out string errorMessage,
                                    out int statusCode)
        {
            errorMessage = null;
            // Cleared before anything is sent, so a failed login leaves no earlier session token
            // behind; DocuShareURL is not cleared, but the other methods also need AuthToken and
            // so refuse to run.
            AuthToken = null;
            string docuShareUserHandle = null;
            statusCode = (int)HttpStatusCode.Unused;

            DiagnosticStream = diagnosticStream;            

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            StreamWriter requestWriter = null;
            try
            {
                // Build URL
                string postUrl = docuShareURL;
                // A base URL given with or without a trailing slash yields exactly one slash
                // before dsweb/LOGIN.
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dsweb/LOGIN";

                // Build request
                var oneTimePackage = new StringBuilder();
                // The credentials go inside CDATA sections so characters such as < and & in them
                // need no entity escaping.
                oneTimePackage.Append(@"<?xml version=""1.0"" ?>");
                oneTimePackage.Append(@"<authorization>");
                oneTimePackage.Append(@"<username><![CDATA[" + username + @"]]></username>");
                oneTimePackage.Append(@"<password><![CDATA[" + password + @"]]></password>");
                oneTimePackage.Append(@"<domain><![CDATA[" + domain + @"]]></domain>");
                oneTimePackage.Append(@"</authorization>");

                // The TLS setting made just below is process-wide, so it governs every later HTTPS
                // request made by this process, including those of other instances.
                Uri httpSite = new Uri( postUrl ); // URL we are going to contact

                // Special case to fix client connections to V6.5 from .Net core:
                // TLS 1.2 only, as SSL v2 and v3 are broken
                //
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                string requestText = oneTimePackage.ToString();
                // The declared length is the UTF-8 byte count, matching the writer below, which
                // uses UTF-8 without a byte-order mark; a writer that emitted a mark would send
                // three bytes more than declared.
                SetSimpleWebRequest(httpWebRequest, Encoding.UTF8.GetByteCount(requestText), "0",  "POST", "text/xml",
                    "*/*, text/xml");

                requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), new UTF8Encoding(false));
                requestWriter.Write(requestText);
                // Closing the writer also closes the request stream, which must happen before
                // GetResponse can read the reply.
                requestWriter.Close();
                // Only the trace receives the copy with the password CDATA replaced by asterisks;
                // the real body has already been sent.
                string loggedPackage = requestText.Replace(
                    @"<password><![CDATA[" + password + @"]]></password>",
                    @"<password><![CDATA[********]]></password>");
                LogRequest("GetAuthToken()", httpWebRequest, loggedPackage);

                // Attempt to get a response from the server
                try
                {
                    // GetResponse throws WebException for 4xx and 5xx replies, so the catch
                    // recovers the reply to report its status. When no reply exists at all, as
                    // after a name-lookup or connection failure, Response is null, the later
                    // StatusCode read throws, and the outer catch turns that into errorMessage.
                    // Every request method below follows this same pattern.
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }

                LogResponse(httpWebResponse);

                statusCode = (int)httpWebResponse.StatusCode;

                // OK is 200 and Ambiguous is 300, so this range check accepts 200 through 299
                // only.
                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    WebHeaderCollection headerCollection = httpWebResponse.Headers;
                    AuthToken = headerCollection.Get("Set-Cookie");
                    docuShareUserHandle = headerCollection.Get("DocuShare-handle");

                    // Does the server hinting at different protocol capabilities
                    // than the client compiled with?
                    //
                    string serverDsProtocol = headerCollection.Get("DocuShare-Version");

                    // Example: a header listing "p1,p2" keeps "p1"; a single value is used as is,
                    // and a missing header leaves DocuShareProtocol unchanged.
                    if (!String.IsNullOrEmpty(serverDsProtocol))
                    {
                        if (serverDsProtocol.Contains(","))
                        {
                            serverDsProtocol = serverDsProtocol.Split(new char[] { ',' })[0]; // choose 1st protocol offered
                        }
                        DocuShareProtocol = serverDsProtocol; // can be backrevved
                    }

                    // This runs before DocuShareURL is stored, so a Date header that fails to
                    // parse leaves AuthToken set but DocuShareURL unset, and the request methods
                    // keep refusing to run.
                    LastDateHeader = headerCollection.Get("Date");

                    if (!String.IsNullOrEmpty(AuthToken))
                    {
                        DocuShareURL = docuShareURL;
                        if (!DocuShareURL.EndsWith(@"/")) DocuShareURL += "/";
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
                if (requestWriter != null) requestWriter.Close();
            }
            // The handle is returned for any 2xx reply, even one without a cookie, so a non-null
            // result alone does not mean AuthToken is set.
            return docuShareUserHandle;
        }

        //* dscgi/ds.py/PROPFIND/Server
        public XmlDocument GetSchema(out string errorMessage, out int statusCode )
        {
            // Fetches the server's class and property schema and returns the schemata element as
            // its own document, or null; on success it also stores that document in Schema and
            // rebuilds every lookup table through DecodeSchemata.
            XmlDocument responseDoc = null;
            errorMessage = null;

            statusCode = (int)HttpStatusCode.Unused;

            // Both checks test the state a successful GetAuthToken leaves behind.
            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token available (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            StreamWriter requestWriter = null;
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/PROPFIND/Server";

                // build XML to be sent
                var propPackage = new StringBuilder();
                // The body asks only for the schemata property of the server object.
                propPackage.Append(@"<?xml version=""1.0"" ?>");
                propPackage.Append(@"<propfind>");
                propPackage.Append(@"<prop>");
                propPackage.Append(@"<schemata/>");
                propPackage.Append(@"</prop>");
                propPackage.Append(@"</propfind>");

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, propPackage.Length, null, "POST", "text/xml",
                    "*/*, text/xml");
                // The body is fixed ASCII text, so the character count passed above equals the
                // number of bytes this ASCII writer sends.
                requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), Encoding.ASCII);
                requestWriter.Write(propPackage.ToString());
                requestWriter.Close();
                LogRequest("GetSchema()", httpWebRequest, propPackage.ToString());

                // Attempt to get a response from the server
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                statusCode = (int)httpWebResponse.StatusCode;

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    WebHeaderCollection headerCollection = httpWebResponse.Headers;

                    // StripNameSpace removes namespace declarations so the unprefixed XPath below
                    // can find the nodes; only the schemata element is imported into the new
                    // document, which drops the multistatus wrapper.
                    XmlDocument rawResponse = StripNameSpace(httpWebResponse.GetResponseStream());
                    responseDoc = new XmlDocument();
                    responseDoc.AppendChild(responseDoc.ImportNode(
                       rawResponse.SelectSingleNode("/multistatus/response/propstat/prop/schemata"), true));

                    LogResponse(responseDoc);

                    LastDateHeader = headerCollection.Get("Date");
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
                if (requestWriter != null) requestWriter.Close();
            }

            // Schema is overwritten even when responseDoc is null, so a failed refresh clears
            // Schema while the lookup tables built by the previous call stay as they were.
            Schema = responseDoc;
            if (null != Schema) DecodeSchemata();

            return responseDoc;
        }

        /// <summary>
        /// Rebuilds every lookup table from scratch out of the classschema elements in Schema. Each
        /// class contributes its lower-case name, its label, its base-class group and two keys per
        /// property, by name and by label. File, Version and Rendition also copy their property
        /// keys under the document, v_document and r_document aliases. In ClarifyProperties and
        /// ClarifyClasses the first entry for a key wins and later ones are ignored.
        /// </summary>
        private void DecodeSchemata()
        {
            // The class count only sizes the initial capacities, assuming about fifty properties
            // per class; the tables still grow as needed.
            XmlNodeList xl = Schema.SelectNodes("//classschema"); 

            ClarifyProperties = new Dictionary<string, string>(xl.Count * 50);
            PropertyType = new Dictionary<string, string>(xl.Count * 50);
            PropertyFormat = new Dictionary<string, string>(xl.Count * 50);
            ClarifyClasses = new Dictionary<string, string>(xl.Count);
            ClarifyLabels = new Dictionary<string, string>(xl.Count);
            ClassCollection = new HashSet<string>(xl.Count, StringComparer.OrdinalIgnoreCase);
            ClassDocument = new HashSet<string>(xl.Count, StringComparer.OrdinalIgnoreCase);
            ClassMailMessage = new HashSet<string>(xl.Count, StringComparer.OrdinalIgnoreCase);

            // 6.0 has no 'class' term but does support Document
            ClassDocument.Add("Document");
            // Seeded before the loop so these names count as documents even when no classschema
            // with base File lists them.
            ClassDocument.Add("v_Document");
            ClassDocument.Add("r_Document");

            foreach (XmlNode node in xl)
            {
                // lower-case everything in case we do a user-entered search
                string className = node.Attributes["name"].InnerText;
                // Example: class "MyFile" is keyed as "myfile", so a name typed in any case can be
                // found after lower-casing it.
                string lowerClassName = className.ToLower();

                // preferred
                if (!ClarifyClasses.ContainsKey(lowerClassName))
                    ClarifyClasses.Add(lowerClassName, className);

                // alias: Document classes called just "Document" in both server & DAV props
                if (lowerClassName.Equals("file")) // "document" is a usual alias
                {
                    // When the schema has a File class, "document" maps to File, while
                    // "v_document" and "r_document" map to the names v_Document and r_Document,
                    // which are not read from the schema.
                    if (!ClarifyClasses.ContainsKey("document"))
                        ClarifyClasses.Add("document", "File");
                    if (!ClarifyClasses.ContainsKey("v_document"))
                        ClarifyClasses.Add("v_document", "v_Document");
                    if (!ClarifyClasses.ContainsKey("r_document"))
                        ClarifyClasses.Add("r_document", "r_Document");
                }

                // Determine which class we're dealing with, separate collections and doc's
                XmlNode baseClass = node.SelectSingleNode(@"./base_class");
                string baseName = null;
                // Only a direct base_class of exactly Collection, File or MailMessage, compared
                // case-sensitively here, places a class in a group; deeper inheritance is not
                // followed.
                if (null != baseClass)
                {
                    baseName = baseClass.InnerText;
                    if (baseName == "Collection")
                    {
                        if (!ClassCollection.Contains(className)) ClassCollection.Add(className);
                    }
                    // Found document classes differ enough between DocuShare 5 and 6
                    // to make hard-coding all the class names too difficult.
                    else if (baseName == "File")
                    {
                        if (!ClassDocument.Contains(className)) ClassDocument.Add(className);
                    }
                    else if (baseName == "MailMessage")
                    {
                        if (!ClassMailMessage.Contains(className)) ClassMailMessage.Add(className);
                    }
                }

                XmlNode label = node.SelectSingleNode(@"./label");
                // Labels are keyed lower-case, and the first class to claim a label keeps it.
                if (null != label)
                {
                    string lowerLabel = label.InnerText.ToLower();
                    if (!ClarifyLabels.ContainsKey(lowerLabel)) ClarifyLabels.Add(lowerLabel, className);
                }

                // These flags record whether the class declared each of the four properties that
                // the code after the property loop adds when missing.
                bool hasMembercount=false, hasACL=false, hasPreferred=false, hasHandle=false;

                XmlNodeList propschemas = node.SelectNodes("./propschema");
                foreach (XmlNode propschema in propschemas)
                {
                    string propName = propschema.SelectSingleNode(@"./name").InnerText;
                    // The label falls back to the property name, so when no label exists the label
                    // key below equals the name key and is skipped as already present.
                    string propLabel = propschema.SelectSingleNode(@"./label")?.InnerText ?? propName;
                    string propType = propschema.SelectSingleNode(@"./type")?.InnerText;
                    string propFormat = null;
                    
                    // for d/m/Y and m/d/Y date displays
                    XmlNode deflt = propschema.SelectSingleNode(@"./default");
                    // The format comes from the format attribute of the default element, which the
                    // server uses for day-first or month-first date display.
                    if (null != deflt)
                    {
                        XmlAttribute formatAttr = deflt.Attributes[@"format"];
                        if (null != formatAttr) propFormat = formatAttr.InnerText;
                    }

                    // Decode oddities of virtually all class schemas
                    if (propName.Equals("memberlength", StringComparison.OrdinalIgnoreCase))
                        hasMembercount = true;
                    if (propName.Equals("acl", StringComparison.OrdinalIgnoreCase))
                        hasACL = true;
                    if (propName.Equals("preferred_version_id", StringComparison.OrdinalIgnoreCase))
                        hasPreferred = true;
                    if (propName.Equals("handle", StringComparison.OrdinalIgnoreCase))
                        hasHandle = true;

                    // Example: class File with property title labelled Title yields "file.title"
                    // mapping to title, the label copy is skipped as the same key, and the alias
                    // block below adds "document.title" mapping to title.
                    string summaryClassNamePropName = lowerClassName + "." + propName.ToLower();
                    if (!ClarifyProperties.ContainsKey(summaryClassNamePropName))
                        ClarifyProperties.Add(summaryClassNamePropName, propName);
                    // Type and format are recorded only under the name key, never under the label
                    // key, so lookups in those tables need the real property name.
                    if (null != propFormat) PropertyFormat.Add(summaryClassNamePropName, propFormat);
                    if (null != propType) PropertyType.Add(summaryClassNamePropName, propType);

                    string detailClassNamePropLabel = lowerClassName + "." + propLabel.ToLower();
                    if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                        ClarifyProperties.Add(detailClassNamePropLabel, propName);

                    // 6.1 still shares major properties so that the _document aliases
                    // can still work that way
                    if (lowerClassName.Equals("file")) // "document" is a usual alias
                    {
                        // duplicate known base _document classes
                        summaryClassNamePropName = "document" + "." + propName.ToLower();
                        if (!ClarifyProperties.ContainsKey(summaryClassNamePropName))
                            ClarifyProperties.Add(summaryClassNamePropName, propName);
                        if (null != propFormat) PropertyFormat.Add(summaryClassNamePropName, propFormat);
                        if (null != propType) PropertyType.Add(summaryClassNamePropName, propType);

                        detailClassNamePropLabel = "document" + "." + propLabel.ToLower();
                        if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                            ClarifyProperties.Add(detailClassNamePropLabel, propName);
                    }
                    // Version properties are also keyed under "v_document", matching the
                    // v_document class alias added above.
                    if (lowerClassName.Equals("version"))
                    {
                        // duplicate known base _document classes
                        summaryClassNamePropName = "v_document" + "." + propName.ToLower();
                        if (!ClarifyProperties.ContainsKey(summaryClassNamePropName))
                            ClarifyProperties.Add(summaryClassNamePropName, propName);
                        if (null != propFormat) PropertyFormat.Add(summaryClassNamePropName, propFormat);
                        if (null != propType) PropertyType.Add(summaryClassNamePropName, propType);

                        detailClassNamePropLabel = "v_document" + "." + propLabel.ToLower();
                        if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                            ClarifyProperties.Add(detailClassNamePropLabel, propName);
                    }

                    // Rendition properties are also keyed under "r_document", matching the
                    // r_document class alias.
                    if (lowerClassName.Equals("rendition"))
                    {
                        // duplicate known base _document classes
                        summaryClassNamePropName = "r_document" + "." + propName.ToLower();
                        if (!ClarifyProperties.ContainsKey(summaryClassNamePropName))
                            ClarifyProperties.Add(summaryClassNamePropName, propName);
                        if (null != propFormat) PropertyFormat.Add(summaryClassNamePropName, propFormat);
                        if (null != propType) PropertyType.Add(summaryClassNamePropName, propType);

                        detailClassNamePropLabel = "r_document" + "." + propLabel.ToLower();
                        if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                            ClarifyProperties.Add(detailClassNamePropLabel, propName);
                    }
                    
                } // for each property

                // Add any typical ones DocuShare itself lacks...

                // Every non-document class should support 'memberlength'
                if ((null != baseName) && baseName.Equals("Collection", StringComparison.OrdinalIgnoreCase))
                {
                    // A Collection-based class that omitted memberlength still gets a key for it,
                    // so searches on member counts resolve; this base-class test ignores case,
                    // unlike the grouping above.
                    if (!hasMembercount)
                    {
                        string detailClassNamePropLabel = lowerClassName + "." + "memberlength";
                        if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                            ClarifyProperties.Add(detailClassNamePropLabel, "memberlength");
                    }
                }

                // Every document class should support 'preferred_version_id'
                if ((null != baseName) && baseName.Equals("File", StringComparison.OrdinalIgnoreCase))
                {
                    // A File-based class that omitted preferred_version_id still gets a key for
                    // it, mapping to the same name.
                    if (!hasPreferred)
                    {
                        string detailClassNamePropLabel = lowerClassName + "." + "preferred_version_id";
                        if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                            ClarifyProperties.Add(detailClassNamePropLabel, "preferred_version_id");
                    }
                }

                // Every class should support 'acl'
                if (!hasACL)
                {
                    // Every class gets an acl key when its schema listed no acl property.
                    string detailClassNamePropLabel = lowerClassName + "." + "acl";
                    if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                        ClarifyProperties.Add(detailClassNamePropLabel, "acl");
                }

                // Every class should support 'handle'
                if (!hasHandle)
                {
                    // Every class lacking a handle property gets a handle key, which is also typed
                    // String unless a type is already recorded under that key.
                    string detailClassNamePropLabel = lowerClassName + "." + "handle";
                    if (!ClarifyProperties.ContainsKey(detailClassNamePropLabel))
                        ClarifyProperties.Add(detailClassNamePropLabel, "handle");
                        
                    // "handle" does not appear to have a type (and default!?), assume string
                    if (!PropertyType.ContainsKey(detailClassNamePropLabel))
                        PropertyType.Add(detailClassNamePropLabel, "String");
                }

            } // for each class
        }


       // ************ Search ***********

        public XmlDocument DoPropFind(string handle, HashSet<string> props, string depth, out string errorMessage)
        {
            // Reads the requested properties of one object, or of the base path when handle is
            // empty, and returns the reply with namespaces stripped so ParsePropfind can turn it
            // into objects. depth is passed through to SetSimpleWebRequest, so null omits the
            // header and an empty string sends "0".
            XmlDocument responseDoc = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            StreamWriter requestWriter = null;
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/PROPFIND";
                // The handle is appended verbatim as a path segment.
                if (!String.IsNullOrEmpty(handle) ) postUrl += "/" + handle; // optional

                // build XML to be sent
                var propPackage = new StringBuilder();
                propPackage.Append(@"<?xml version=""1.0""?>");

                propPackage.Append(@"<propfind>");
                propPackage.Append(@"<prop>");
                // Each name becomes an empty element, e.g. {title, summary} gives
                // <title/><summary/>; a null or empty set sends an empty prop element.
                if (null !=props && props.Count > 0)
                {
                    foreach (string prop in props)
                        propPackage.Append( "<" + prop + "/>");
                }
                propPackage.Append(@"</prop>");
                propPackage.Append(@"</propfind>");

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, propPackage.Length, depth, "POST", "text/xml",
                    "*/*, text/xml");
                // The ASCII writer replaces any non-ASCII character with '?', which keeps the
                // bytes written equal to the character count declared as ContentLength.
                requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), Encoding.ASCII);
                requestWriter.Write(propPackage.ToString());
                requestWriter.Close();
                LogRequest("DoPropFind()", httpWebRequest, propPackage.ToString());

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                // Unlike GetAuthToken and GetSchema, a non-2xx reply here sets errorMessage to
                // "HTTP " plus the status enum name and the server's reason phrase, e.g. "HTTP
                // NotFound: " followed by the phrase.
                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");

                    responseDoc =
                       StripNameSpace(httpWebResponse.GetResponseStream());

                    LogResponse(responseDoc);
                }
                else
                {
                    errorMessage = "HTTP "
                        + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
                if (requestWriter != null) requestWriter.Close();
            }

            return responseDoc;
        }

        // Common routine to extract propfind properties
        public List<DSObj> ParsePropfind(XmlDocument doc, out string errorMessage)
        {
            // Turns a multistatus document into objects: each response with a propstat whose
            // status is exactly "HTTP/1.1 200 OK" becomes one object built from its dsref handle,
            // titled by displayname, with href and the other returned properties stored as text. A
            // response that fails to convert is skipped and its message appended to errorMessage,
            // so a partial list can come back with a non-null message. The result is null only
            // when doc itself cannot be queried.
            errorMessage = null;
            List<DSObj> dsobjs = null; 
            try
            {
                // The status is matched as exact text, so a response whose 200 status is worded
                // differently is not selected at all.
                XmlNodeList responses = doc.SelectNodes(@"descendant::response[propstat/status='HTTP/1.1 200 OK']");
                dsobjs = new List<DSObj>();

                foreach (XmlNode response in responses)
                {
                    try
                    {
                        // The dsref handle and displayname are both required; a response missing
                        // either throws here and is skipped.
                        DSObj dsobj = new DSObj(
                            response.SelectSingleNode(@"propstat/prop/handle/dsref").Attributes["handle"].InnerText
                            );
                        dsobj.Title = response.SelectSingleNode(@"propstat/prop/displayname").InnerText;
                        XmlNode href = response.SelectSingleNode(@"href");
                        if (null != href) dsobj.properties.Add(@"href", href.InnerText);

                        // Properties returned by the search
                        XmlNode thisNode;
                        string nodeKey;
                        // Only the first propstat with a 200 status is read; properties reported
                        // under any other status are ignored.
                        foreach (XmlNode node in response.SelectSingleNode(@"propstat[status='HTTP/1.1 200 OK']").SelectSingleNode(@"prop").ChildNodes)
                        {
                            nodeKey = node.Name;
                            XmlNode childNode;
                            switch (nodeKey)
                            {
                                // multiple dsid's are not guaranteed but we means for it to avoid lost data
                                case "entityowner":
                                case "modified_by":
                                case "parents":

                                    // Reference properties become "Name (handle)" text, and
                                    // several dsref children are joined with newlines, e.g. two
                                    // parents give "A (h1)\nB (h2)".
                                    foreach (XmlNode dsref in node.SelectNodes(@"./dsref"))
                                    {
                                        string prettyName = dsref.SelectSingleNode(@"./displayname").InnerText
                                            + " (" + dsref.Attributes["handle"].InnerText + ")";
                                        if (!dsobj.properties.ContainsKey(nodeKey))
                                            dsobj.properties.Add(nodeKey, prettyName);
                                        else // i.e., Menu Hierarchy can have more than one parent collection
                                        {
                                            string parents = dsobj.properties[nodeKey];
                                            parents = parents + "\n" + prettyName;
                                            dsobj.properties[nodeKey] = parents;
                                        }
                                    }
                                    break;

                                case "lockdiscovery":
                                    // Kept as sent too: dir tells a lock by this text being non-empty.
                                    dsobj.properties.Add(nodeKey, node.InnerText);
                                    // locked_by is added only when the lock names an owner dsref,
                                    // formatted the same way as the reference properties above.
                                    childNode = node.SelectSingleNode(@"./activelock");
                                    if (null != childNode)
                                    {
                                        thisNode = childNode.SelectSingleNode(@"./owner/dsref");
                                        if (null != thisNode)
                                        {
                                            string prettyName = thisNode.SelectSingleNode(@"./displayname").InnerText
                                                + " (" + thisNode.Attributes["handle"].InnerText + ")";
                                            dsobj.properties.Add("locked_by", prettyName);
                                        }
                                    }
                                    break;

                                // Both are already held as the object's handle and Title, so they
                                // are not copied into the property table.
                                case "displayname":
                                case "handle":
                                    break;

                                default:
                                    // Add throws on an element name already stored, which abandons
                                    // the whole response and appends the message to errorMessage.
                                    dsobj.properties.Add(nodeKey, node.InnerText);
                                    break;
                            }
                        }

                        dsobjs.Add(dsobj);
                    }
                    catch (Exception e)
                    {
                        // Messages from several failed responses are joined with ", " in the order
                        // the responses appear.
                        if (String.IsNullOrEmpty(errorMessage))
                            errorMessage = e.Message;
                        else
                            errorMessage = errorMessage + ", " + e.Message;
                    }
                }
            }
            catch (Exception e )
            {
                if (String.IsNullOrEmpty(errorMessage)) errorMessage = e.Message;
                else errorMessage = errorMessage + ", " + e.Message;
            }
            return dsobjs;
        }
        
        /// <summary>
        /// Merges one condition into props so that each name and operator pair appears once.
        /// Existing values and the new comma-separated blobs are pooled in a case-insensitive set,
        /// so duplicates collapse: an existing title eq {"a"} plus blobs {"b,c", "A"} gives {"a",
        /// "b", "c"}. The pooled values replace the found comparison's array, or a new comparison
        /// is made, and either way it is added back, since FindComparison has removed it.
        /// </summary>
        private void AddEntries(ref HashSet<PropComparison> props, in string searchKey, in TokenType inOper, in string[] valueBlob)
        {
            // An outString.Split(',')-type blob
            PropComparison comparison = FindComparison(ref props, in searchKey, in inOper);
            HashSet<string> workingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if ( null != comparison )
            {
                foreach (string existingEntry in comparison.propValues )
                    workingSet.Add( existingEntry );
            }
            foreach (string blob in valueBlob)
            {
                // Split keeps empty pieces, so "a,,b" or a trailing comma adds an empty value to
                // the set.
                foreach (string entry in blob.Split(',')) 
                    if (!workingSet.Contains(entry))
                        workingSet.Add(entry);
            }
 
            // The array's order follows the set's enumeration, so the values need not keep the
            // order in which they were given.
            string[] updatedValues = new string[workingSet.Count];
            workingSet.CopyTo(updatedValues);

            if (null != comparison)
                comparison.propValues = updatedValues;
            else
                comparison = new PropComparison { propName = searchKey, oper = inOper, propValues = updatedValues };

            props.Add(comparison);
        }

        // Find and detach an existing comparison on the same property and operator
        private PropComparison FindComparison(ref HashSet<PropComparison> props, in string propName, in TokenType oper)
        {
            // The name is compared ignoring case and the operator exactly; the first match is
            // removed from props so that AddEntries can add the updated instance back. Returns
            // null when nothing matches.
            PropComparison found = null;
            foreach (PropComparison comparison in props)
            {
                if (comparison.oper == oper &&
                    comparison.propName.Equals(propName, StringComparison.OrdinalIgnoreCase))
                {
                    found = comparison;
                    break;
                }
            }
            if (null != found) props.Remove(found);
            return found;
        }

        // Search request (the stand-in server answers exactly this form):
        //   POST <DocuShareURL>dscgi/ds.py/SEARCH[/<collectionHandle>]   ("/handle" only when collectionHandle is non-empty)
        //   Depth: infinity, Content-Type: text/xml, UTF-8 body, ContentLength in bytes:
        //   <?xml version="1.0" encoding="utf-8"?>
        //   <search>
        //     <select><prop><displayname/><handle/>...one empty element per property name...</prop></select>
        //     <where>
        //       <compare name="title" op="eq"><value><![CDATA[Report]]></value><value>...</value></compare>
        //       ...
        //     </where>
        //   </search>
        // The select list is DefaultSearchRequestProps plus each comparison's propName. There is one
        // <compare> per comparison after AddEntries has merged same name+operator and split comma
        // lists, each value in its own <value>. op: Equals=eq, NotEquals=ne, LessThan=lt,
        // LessOrEqual=le, GreaterThan=gt, GreaterOrEqual=ge. Modifiers (max_hits, entity, ...) are
        // compares with their own names. The reply is a multistatus that ParsePropfind reads (no
        // hits = an empty multistatus); non-2xx gives errorMessage "HTTP code: description" and null.
        public XmlDocument DoSearch(string collectionHandle, HashSet<PropComparison> props, out string errorMessage)
        {
            XmlDocument responseDoc = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/SEARCH";
                if (!String.IsNullOrEmpty(collectionHandle)) postUrl += "/" + collectionHandle; // optional

                // Merge the comparisons and collect the properties to return
                var merged = new HashSet<PropComparison>();
                // select starts as a copy, so DefaultSearchRequestProps itself is never changed;
                // the copy uses the default case-sensitive comparer, so "Title" and "title" would
                // both be requested.
                var select = new HashSet<string>(DefaultSearchRequestProps);
                foreach (PropComparison pc in props)
                {
                    // merged starts empty, so every comparison in it is created by AddEntries
                    // here, and the caller's props instances are only read and never modified.
                    AddEntries(ref merged, pc.propName, pc.oper, pc.propValues);
                    select.Add(pc.propName);
                }

                // build XML to be sent
                var searchPackage = new StringBuilder();
                searchPackage.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                searchPackage.Append(@"<search><select><prop>");
                foreach (string prop in select)
                    searchPackage.Append("<" + prop + "/>");
                searchPackage.Append(@"</prop></select><where>");
                foreach (PropComparison pc in merged)
                {
                    // Any other TokenType value, Equals included, falls through to "eq".
                    string op = pc.oper == TokenType.NotEquals ? "ne" : pc.oper == TokenType.LessThan ? "lt"
                        : pc.oper == TokenType.LessOrEqual ? "le" : pc.oper == TokenType.GreaterThan ? "gt"
                        : pc.oper == TokenType.GreaterOrEqual ? "ge" : "eq";
                    // The name sits inside a quoted attribute, so it is escaped (&, <, >, double
                    // and single quotes become entities), while values go into CDATA sections
                    // instead.
                    searchPackage.Append("<compare name=\"" + System.Security.SecurityElement.Escape(pc.propName) + "\" op=\"" + op + "\">");
                    // A "]]>" inside a value would end the CDATA early, so it is split across two
                    // sections: "a]]>b" becomes <![CDATA[a]]]]><![CDATA[>b]]>, which parses back
                    // to a]]>b.
                    foreach (string value in pc.propValues)
                        searchPackage.Append("<value><![CDATA[" + value.Replace("]]>", "]]]]><![CDATA[>") + "]]></value>");
                    searchPackage.Append("</compare>");
                }
                searchPackage.Append(@"</where></search>");
                // The body is encoded to bytes once, so ContentLength and the data written agree
                // exactly, including multi-byte characters.
                byte[] body = Encoding.UTF8.GetBytes(searchPackage.ToString());

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, body.Length, "infinity", "POST", "text/xml",
                    "*/*, text/xml");
                // The using block closes the request stream before GetResponse is called, as the
                // reply cannot be read while it is open.
                using (Stream requestStream = httpWebRequest.GetRequestStream())
                    requestStream.Write(body, 0, body.Length);
                LogRequest("DoSearch()", httpWebRequest, searchPackage.ToString());

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");

                    responseDoc =
                       StripNameSpace(httpWebResponse.GetResponseStream());

                    LogResponse(responseDoc);
                }
                else
                {
                    errorMessage = "HTTP "
                        + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return responseDoc;
        }


        // ********* Uploading **********

        public XmlDocument DoPut(string filePath, Dictionary<string, string> props, string parentHandle, out string errorMessage)
        {
            // Uploads with no object class, so the URL ends at the parent handle.
            return DoPut(filePath, props, parentHandle, null, out errorMessage);
        }

        /// <summary>
        /// Uploads a local file into parentHandle as a multipart form, optionally as objectClass,
        /// and returns the stripped reply document or null. Parts are written straight to the
        /// request stream in this order: parent, file1_name, each props entry, a title defaulting
        /// to the file name, then the file bytes and the closing marker.
        /// </summary>
        public XmlDocument DoPut(string filePath, Dictionary<string, string> props, string parentHandle, string objectClass, out string errorMessage)   
        {
            XmlDocument responseDoc = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            Stream requestStream = null;
            var requestLog = new StringBuilder();
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/ApplyUpload/";

                // parentHandle is appended without a check, so an empty value leaves the URL
                // ending in "ApplyUpload/".
                postUrl += parentHandle;
                if (!String.IsNullOrEmpty(objectClass)) { postUrl += "/"; postUrl += objectClass; }

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set multipart request headers
                string boundary = SetMultipartWebRequest(httpWebRequest, "POST", "*/*, text/xml");

                // Each form part is the Content-Disposition line, a blank line and the value. The
                // separator written before every part begins with CRLF, which also ends the
                // previous value, e.g. \r\n--<boundary>\r\nContent-Disposition: form-data;
                // name="title"\r\n\r\nReport.
                string pFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
                string newline = "\r\n--" + boundary + "\r\n";
                byte[] newlineblob = Encoding.ASCII.GetBytes(newline);

                requestStream = httpWebRequest.GetRequestStream();

                // add target collection
                requestStream.Write(newlineblob, 0, newlineblob.Length);

                // The parent field carries CurrentCollection while the URL carries parentHandle;
                // the two are sent independently and neither is derived from the other.
                string formpost = string.Format(pFormat, "parent", CurrentCollection);
                requestLog.Append(formpost);
                requestLog.Append("\n");
                byte[] formblob = Encoding.UTF8.GetBytes(formpost);
                requestStream.Write(formblob, 0, formblob.Length);

                // add protype's name to the menu/field stub
                requestStream.Write(newlineblob, 0, newlineblob.Length);
                formpost = string.Format(pFormat, "file1_name", Path.GetFileName(filePath));
                requestLog.Append(formpost);
                requestLog.Append("\n");
                formblob = Encoding.UTF8.GetBytes(formpost);
                requestStream.Write(formblob, 0, formblob.Length);

                // Each props entry becomes its own text part in the dictionary's enumeration
                // order, with the value written as given; the trace logs the same text.
                foreach (string key in props.Keys)
                {
                    requestStream.Write(newlineblob, 0, newlineblob.Length);
                    formpost = string.Format(pFormat, key, props[key]);
                    requestLog.Append(formpost);
                    requestLog.Append("\n");
                    formblob = Encoding.UTF8.GetBytes(formpost);
                    requestStream.Write(formblob, 0, formblob.Length);
                }


                // A title part is added only when the exact key "title" is absent under the
                // dictionary's own comparer; it then uses the file name without directories, e.g.
                // "Q1.pdf".
                if ( !props.ContainsKey("title") ) 
                {
                    requestStream.Write(newlineblob, 0, newlineblob.Length);
                    formpost = string.Format(pFormat, "title", Path.GetFileName(filePath));
                    requestLog.Append(formpost);
                    requestLog.Append("\n");
                    formblob = Encoding.UTF8.GetBytes(formpost);
                    requestStream.Write(formblob, 0, formblob.Length);
                }


                // Ask my favorite MimeType gem
                string thisExtension = Path.GetExtension(filePath);
                string mimeType = "application/octet-stream";  // Assume by default
                // A lookup needs an extension; a file without one, or a lookup that gives an empty
                // result, keeps the application/octet-stream default.
                if (!String.IsNullOrEmpty(thisExtension))
                {
                    string thisMime = MimeTypeMap.GetMimeType(Path.GetExtension(filePath));
                    if (!string.IsNullOrEmpty(thisMime)) mimeType = thisMime;
                }

                requestStream.Write(newlineblob, 0, newlineblob.Length);
                string header = string.Format("Content-Disposition: form-data; name=\"file1\"; filename=\"{0}\"\r\nContent-Type: {1}\r\nContent-Transfer-Encoding: {2}\r\n\r\n", Path.GetFileName(filePath), mimeType, "binary");
                requestLog.Append(header);
                requestLog.Append("\n");
                byte[] headerbyte = Encoding.UTF8.GetBytes(header);
                requestStream.Write(headerbyte, 0, headerbyte.Length);

                // The file is opened only after all text parts are written, so a missing file
                // throws here mid-body and the outer catch reports it. Content is copied in
                // 4096-byte chunks and is never logged.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Get data to send
                    byte[] data = new byte[4096]; // max packet size
                    int readBytes = 0;

                    while ((readBytes = fileStream.Read(data, 0, data.Length)) != 0)
                    {
                        requestStream.Write(data, 0, readBytes);
                    }
                    fileStream.Close();
                }

                // terminator
                byte[] newlineblobend = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                // The boundary followed by two hyphens marks the end of the last part; the log is
                // written only after the whole body has been sent.
                requestStream.Write(newlineblobend, 0, newlineblobend.Length);
                requestStream.Close();
                LogRequest("DoPut()", httpWebRequest, requestLog.ToString());

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");

                    responseDoc =
                       StripNameSpace(httpWebResponse.GetResponseStream());
                    LogResponse(responseDoc);
                }
                else
                {
                    errorMessage = "HTTP "
                        + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
                // Closes the request stream when an exception interrupted the body part way
                // through.
                if (requestStream != null) requestStream.Close();
            }

            return responseDoc;
        }


        // ******* Downloading *********

        public string DoGet(string fileHandle, string filePath, bool locked, out string errorMessage)
        {
            // Downloads an object's content to filePath and returns fileHandle on success, or null
            // with errorMessage; the local file is created only after a 2xx reply.
            string resultHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            try
            {
                // Build URL
                string getUrl = DocuShareURL;
                if (!getUrl.EndsWith(@"/")) getUrl += "/";
                // The endpoint depends on the arguments: locked picks CheckOut, otherwise a handle
                // containing a slash picks GetVersion, otherwise Get, e.g. a slash-free handle
                // with locked false goes to Get.
                if (locked) getUrl += "dscgi/ds.py/CheckOut/";
                else if (fileHandle.Contains("/")) getUrl += "dscgi/ds.py/GetVersion/";
                else getUrl += "dscgi/ds.py/Get/";
                getUrl += fileHandle;

                // Get URI at DocuShare
                Uri httpSite = new Uri(getUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/html");
                LogRequest("DoGet()", httpWebRequest, string.Empty);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                // Only a 2xx reply opens the target file, so error replies never create or
                // overwrite it.
                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");

                    try
                    {
                        using (Stream receiveStream = httpWebResponse.GetResponseStream())
                        {
                            byte[] buffer = new byte[8192];
                            // File.Create truncates any existing file; if copying fails part way,
                            // the partial file stays on disk and null is returned.
                            using (FileStream fs = File.Create(filePath, buffer.Length))
                            {
                                int bytesRead;
                                while ((bytesRead = receiveStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fs.Write(buffer, 0, bytesRead);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.ToString();
                        return null;
                    }
                    resultHandle = fileHandle;
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                    return null;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                return null;
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return resultHandle;
        }



        // ******** File locking *********

        public string DoLock(string fileHandle, out string errorMessage)
        {
            // Locks an object and returns the lock owner's user handle, read from the
            // lockdiscovery reply, or null. A 409 Conflict reply is reported as the file being
            // locked by another user; any other failure gives the generic HTTP text.
            string userHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;

            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dscgi/ds.py/Lock/";
                postUrl += fileHandle;

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/xml");
                LogRequest("DoLock()", httpWebRequest, string.Empty);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");

                    try
                    {
                        XmlDocument txnDoc = StripNameSpace(httpWebResponse.GetResponseStream());
                        LogResponse(txnDoc);

                        // The path is absolute from a prop root element, so a reply shaped
                        // differently gives the format-changed message instead of an exception.
                        XmlNode dsrefNode = txnDoc.SelectSingleNode("/prop/lockdiscovery/activelock/owner/dsref");
                        if (null != dsrefNode)
                            userHandle = dsrefNode.Attributes[@"handle"].InnerText;
                        else
                        {
                            errorMessage = @"Error interpreting 'lock' reply; DocuShare reply format changed?";
                            return null;
                        }
                    }
                    catch (Exception e)
                    {
                        errorMessage = "Error parsing 'lock' reply: " + e.Message;
                        return null;
                    }
                }
                else
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        errorMessage = "The file " + fileHandle + " is already locked by another user.";
                        return null;
                    }

                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                    return null;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                return null;
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return userHandle;
        }

        public string DoUnlock(string fileHandle, out string errorMessage)
        {
            // Releases a lock and returns fileHandle on success; the reply body is never read,
            // only its status decides the result.
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;

            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dscgi/ds.py/Unlock/";
                postUrl += fileHandle;

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/xml");
                LogRequest("DoUnlock()", httpWebRequest, string.Empty);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                }
                else
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        // A 409 is the only non-2xx reply in this class that still updates
                        // LastDateHeader.
                        LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                        errorMessage = "The file " + fileHandle + " is already locked by another user.";
                        return null;
                    }
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                    return null;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                return null;
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return fileHandle;
        }


        // ******* Setting properties - file or container ********


        private HttpWebRequest BaseSetProps(in string command, in string handle,
                    in Dictionary<string, string> props, out string errorMessage)
        {
            // Serialises props as property elements with CDATA values and hands the fragment to
            // the string overload. Example: {"title":"Q1"} gives <title><![CDATA[Q1]]></title>.
            // Keys become element names verbatim, in the dictionary's enumeration order.
            var propblob = new StringBuilder();
            foreach (string key in props.Keys)
            {
                propblob.Append(@"<" + key);
                // Only a key spelled exactly "password" gets the encoding attribute; the string
                // overload then hides that element's content in the trace.
                if (key.Equals(@"password")) propblob.Append(@" encoding=""text""");
                propblob.Append(@"><![CDATA["); // allow for linebreaks, shell quoting
                propblob.Append(props[key]);
                propblob.Append(@"]]></" + key + ">");
            }
            return BaseSetProps(command, handle, propblob.ToString(), out errorMessage);
        }


        // handle: null means server-level and command should be specified as e.g. @"MKUSR" or @"MKGRP"
        private HttpWebRequest BaseSetProps(in string command, in string handle, 
            in string props, out string errorMessage )
        {
            // Builds a propertyupdate body around props, posts it to command with /handle appended
            // when handle is non-empty, and returns the request with its body written but its
            // reply not fetched; the caller must call GetResponse. Returns null with errorMessage
            // when not logged in or when building or writing fails. props is inserted untouched,
            // so it must already be a well-formed fragment of property elements.
            HttpWebRequest httpWebRequest = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            StreamWriter requestWriter = null;
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/" + command;
                if (!String.IsNullOrEmpty(handle))
                {
                    postUrl += "/";
                    postUrl += handle;
                }

                // build XML to be sent
                var propPackage = new StringBuilder();
                propPackage.Append(@"<?xml version=""1.0""?>");
                propPackage.Append(@"<propertyupdate>");
                propPackage.Append(@"<set>");
                propPackage.Append(@"<prop>");
                propPackage.Append(props);
                propPackage.Append(@"</prop>");
                propPackage.Append(@"</set>");
                propPackage.Append(@"</propertyupdate>");

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                string requestText = propPackage.ToString();
                // Depth is always "0" for these commands, and the length is the UTF-8 byte count
                // that matches the BOM-less writer below.
                SetSimpleWebRequest(httpWebRequest, Encoding.UTF8.GetByteCount(requestText), "0", "POST", "text/xml",
                    "*/*, text/xml");
                requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), new UTF8Encoding(false));
                requestWriter.Write(requestText);
                requestWriter.Close();
                // Masks every password element's content in the trace, whatever attributes it
                // carries; Singleline lets the lazy match span line breaks, e.g. <password
                // encoding="text"><![CDATA[x]]></password> is logged with ******** in place of x.
                string loggedPackage = Regex.Replace(requestText,
                    @"(<password\b[^>]*><!\[CDATA\[).*?(\]\]></password>)", "$1********$2",
                    RegexOptions.Singleline);
                LogRequest(command, httpWebRequest, loggedPackage);
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
                httpWebRequest = null;
            }
            finally
            {
                if (requestWriter != null) requestWriter.Close();
            }

            // A null result always comes with a non-null errorMessage, which is what the callers
            // test.
            return httpWebRequest;
        }


        // Add a single property or collection of them, using a dictionary of name:value pairs
        public string DoPropPatch(string handle,
            Dictionary<string, string> props, out string errorMessage)
        {
            // Sends a PROPPATCH for handle and returns handle only when every propstat in the
            // reply has a 2xx status, otherwise null. Failed properties are listed in
            // errorMessage, e.g. "Could not set title: HTTP/1.1 403 Forbidden, Could not set
            // summary: HTTP/1.1 403 Forbidden".
            const string command = "PROPPATCH";
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest;
            // REST reply
            HttpWebResponse httpWebResponse = null;
            try
            {
                // After a successful build errorMessage is null, which the survey below relies on
                // to start its failure list from nothing.
                httpWebRequest = BaseSetProps(command, handle, props, out errorMessage);
                if (null == httpWebRequest) return null;

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                    XmlDocument tmpDoc =
                       StripNameSpace(httpWebResponse.GetResponseStream());
                    LogResponse(tmpDoc);

                    // PROPPATCH is capable of attempting to change several values at once,
                    // and could succeed at some and others fail (changes are made until
                    // the first error encountered).  So we have to survey all responses
                    // here and establish an overriding error status if needed.

                    XmlNodeList responses = tmpDoc.SelectNodes(@"/multistatus/response/propstat");
                    // A reply without any propstat counts as failure, because success is judged
                    // only per property.
                    if (null == responses || 0 == responses.Count)
                    {
                        errorMessage = "Server response does not include /multistatus/response/propstat";
                        return null;
                    }
                    foreach (XmlNode response in responses)
                    {
                        // A propstat with no status element throws here, and the outer catch turns
                        // that into errorMessage.
                        String httpStatus = response.SelectSingleNode(@"./status").InnerText;
                        // "HTTP/1.1 200 OK" is the only sure sign the change succeeded
                        if (!HTTPOK.IsMatch(httpStatus))
                        {
                            XmlNodeList properties = response.SelectNodes(@"./prop/*");
                            foreach (XmlNode property in properties)
                            {
                                // We *could* flag a partial error separate from the 'attempt failed'
                                // state but we'll be simple and declare no error report is complete failure.
                                String errorProperty = property.Name;
                                // Each property element under a failing propstat adds one entry to
                                // a comma-separated list.
                                if (String.IsNullOrEmpty(errorMessage)) errorMessage = String.Empty;
                                else errorMessage = errorMessage + ", ";
                                errorMessage = errorMessage + "Could not set " + errorProperty + ": " + httpStatus;
                            }
                        }
                    }
                    if (!String.IsNullOrEmpty(errorMessage))
                        return null;
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            // Every failure path above leaves errorMessage non-null, so this single test decides
            // the result.
            if (null != errorMessage)
                return null;

            return handle;
        }

        public string DoPropPatch(string handle, string props, out string errorMessage)
        {
            // Behaves like the dictionary overload, but props is a ready-made fragment of property
            // elements and the send is retried when no reply at all comes back.
            const string command = "PROPPATCH";
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }


            // REST reply
            HttpWebResponse httpWebResponse = null;
            int attempts = 0;
            try
            {
                // attempts counts completed passes: after a third null reply ++attempts reaches 3
                // and the loop ends with errorMessage "HTTP response is null". An HTTP error
                // status or a failed property ends it at once. Only null replies repeat, so no
                // earlier response is left open.
                do
                {
                    // A new request is built on each pass, because a request object can be sent
                    // only once; BaseSetProps also resets errorMessage to null.
                    HttpWebRequest httpWebRequest = BaseSetProps(command, handle, props, out errorMessage);
                    if (null == httpWebRequest) return null;

                    // Attempt to get a response from the server
                    //
                    try
                    {
                        httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    }
                    catch (WebException wex)
                    {
                        httpWebResponse = (HttpWebResponse)wex.Response;
                    }

                    LogResponse(httpWebResponse);

                    // The null test lets a missing reply reach the retry branch below instead of
                    // throwing.
                    if (null != httpWebResponse && httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                        httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                    {
                        LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                        XmlDocument tmpDoc =
                           StripNameSpace(httpWebResponse.GetResponseStream());
                        LogResponse(tmpDoc);

                        // PROPPATCH is capable of attempting to change several values at once,
                        // and could succeed at some and others fail (changes are made until
                        // the first error encountered).  So we have to survey all responses
                        // here and establish an overriding error status if needed.

                        XmlNodeList responses = tmpDoc.SelectNodes(@"/multistatus/response/propstat");
                        if (null == responses || 0 == responses.Count)
                        {
                            errorMessage = "Server response does not include /multistatus/response/propstat";
                            return null;
                        }
                        foreach (XmlNode response in responses)
                        {
                            String httpStatus = response.SelectSingleNode(@"./status").InnerText;
                            // "HTTP/1.1 200 OK" is the only sure sign the change succeeded
                            if (!HTTPOK.IsMatch(httpStatus))
                            {
                                XmlNodeList properties = response.SelectNodes(@"./prop/*");
                                foreach (XmlNode property in properties)
                                {
                                    // We *could* flag a partial error separate from the 'attempt failed'
                                    // state but we'll be simple and declare no error report is complete failure.
                                    String errorProperty = property.Name;
                                    if (String.IsNullOrEmpty(errorMessage)) errorMessage = String.Empty;
                                    else errorMessage = errorMessage + ", ";
                                    errorMessage = errorMessage + "Could not set " + errorProperty + ": " + httpStatus;
                                }
                            }
                        }
                        if (!String.IsNullOrEmpty(errorMessage))
                            return null;
                    }
                    else
                    {
                        // For some reason, Windows .NET 4.0 gets flakey occasionally and says its
                        // failed, yet a damn retry saves the day by trying again.  Sheesh.
                        if (null != httpWebResponse) 
                            errorMessage = "HTTP " + httpWebResponse.StatusCode.ToString()
                                + ": " + httpWebResponse.StatusDescription;
                        else errorMessage = "HTTP response is null";
                    }
                }
                while (errorMessage == "HTTP response is null" && ++attempts < 3);
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            if (null != errorMessage)
                return null;

            return handle;
        }

        // ******* Creating objects ********

        public string DoCreateUser(Dictionary<string, string> props, out string errorMessage)
        {
            // When creating user in DocuShare 7.2 with required 'password_expiration' property, 
            // server screws up formatting (leftover stuff from some other failed PROP attempt?)

            const string command = "MKUSR";
            // Creates a user through the server-level MKUSR command, with no handle in the URL and
            // props as the new user's properties, and returns the new handle from the reply's
            // handle header, or null.
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            string docuShareHandle = null;

            // REST reply
            HttpWebResponse httpWebResponse = null;
            try
            {
                // Hack: for server-level command, no handle
                string useHandle = null;
                // A null handle makes BaseSetProps post to dscgi/ds.py/MKUSR with nothing
                // appended.
                HttpWebRequest httpWebRequest = BaseSetProps(command, useHandle, props, out errorMessage);
                if (null == httpWebRequest) return null;

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    WebHeaderCollection headerCollection = httpWebResponse.Headers;
                    docuShareHandle = headerCollection.Get("DocuShare-handle");
                    // The Date header is recorded only after the handle has been read, and a Date
                    // that fails to parse sends control to the catch below.
                    LastDateHeader = headerCollection.Get("Date");
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return docuShareHandle;
        }

        public string DoCreateGroup(Dictionary<string, string> props, out string errorMessage)
        {
            // Creates a group through the server-level MKGRP command in the same way as
            // DoCreateUser, returning the new group's handle from the reply header, or null.
            const string command = "MKGRP";
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            string docuShareHandle = null;

            // REST reply
            HttpWebResponse httpWebResponse = null;
            try
            {
                // Hack: for server-level command, no handle
                string useHandle = null;
                // A null handle makes BaseSetProps post to dscgi/ds.py/MKGRP with nothing
                // appended.
                HttpWebRequest httpWebRequest = BaseSetProps(command, useHandle, props, out errorMessage);
                if (null == httpWebRequest) return null;

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    WebHeaderCollection headerCollection = httpWebResponse.Headers;
                    docuShareHandle = headerCollection.Get("DocuShare-handle");
                    LastDateHeader = headerCollection.Get("Date");
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return docuShareHandle;
        }

        public string DoMkdir(string parentHandle,
            Dictionary<string, string> props, out string errorMessage)
        {
            // Creates the collection with no object class, so the URL ends at the parent handle.
            return DoMkdir(parentHandle, props, null, out errorMessage);
        }

        public string DoMkdir(string parentHandle,
            Dictionary<string, string> props, string objectClass, out string errorMessage)
        {
            // Creates a collection under parentHandle, optionally of objectClass, and returns the
            // new object's handle from the reply header, or null. Unlike BaseSetProps it sends no
            // Depth header and gives a password key no special attribute or trace masking.
            string docuShareHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }
            // An empty parent would leave the URL ending in MKCOL/, so it is refused before
            // anything is sent.
            if (String.IsNullOrEmpty(parentHandle))
            {
                errorMessage = "No parent handle provided";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;
            StreamWriter requestWriter = null;
            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += @"dscgi/ds.py/MKCOL/";
                postUrl += parentHandle;

                if (!String.IsNullOrEmpty(objectClass)) { postUrl += "/"; postUrl += objectClass; }

                // build XML to be sent
                var createPackage = new StringBuilder();
                createPackage.Append(@"<?xml version=""1.0""?>");
                createPackage.Append(@"<propertyupdate>");
                createPackage.Append(@"<set>");

                // New REST comands: properties as inner nodes so we can stuff
                // any property we want, even just those "user" whitelists 'props'
                createPackage.Append(@"<prop>");
                // Example: {"title":"Plans"} gives <title><![CDATA[Plans]]></title>; keys become
                // element names verbatim.
                foreach (string key in props.Keys)
                {
                    createPackage.Append(@"<" + key + ">" + @"<![CDATA[");  // CDATA to handle newlines, etc.
                    createPackage.Append(props[key]);
                    createPackage.Append(@"]]></" + key + ">");
                }
                createPackage.Append(@"</prop>");

                createPackage.Append(@"</set>");
                createPackage.Append(@"</propertyupdate>");

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                string requestText = createPackage.ToString();
                // The declared length is the UTF-8 byte count, matching the BOM-less UTF-8 writer.
                SetSimpleWebRequest(httpWebRequest, Encoding.UTF8.GetByteCount(requestText), null, "POST", "text/xml",
                    "*/*, text/xml");
                requestWriter = new StreamWriter(httpWebRequest.GetRequestStream(), new UTF8Encoding(false));
                requestWriter.Write(requestText);
                requestWriter.Close();
                LogRequest("DoMkdir()", httpWebRequest, requestText);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                    errorMessage = null;

                    docuShareHandle = httpWebResponse.GetResponseHeader("DocuShare-handle");
                }
                else
                {
                    errorMessage = "HTTP "
                        + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
                if (requestWriter != null) requestWriter.Close();
            }

            return docuShareHandle;
        }

        // ******* Deleting objects ************

        public string DoDelete(string handle, string parentHandle, out string errorMessage)
        {
            // Deletes handle and returns it on a 2xx reply, or null with errorMessage. When
            // parentHandle is given it is sent in a FROM header naming the collection the deletion
            // is made from, and the trace shows that header.
            string resultHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =

                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;

            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dscgi/ds.py/Delete/";
                postUrl += handle;

                Uri httpSite = new Uri(postUrl); // URL we are going to contact


                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/xml");

                // Assumes deletions by having rights on a given collection
                if (!String.IsNullOrEmpty(parentHandle))
                {
                    httpWebRequest.Headers.Add("FROM", parentHandle);
                    LogRequest("DoDelete()", httpWebRequest, "FROM: " + parentHandle);
                }
                else
                    LogRequest("DoDelete()", httpWebRequest, string.Empty);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                    errorMessage = null;

                    resultHandle = handle; // good
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }

            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return resultHandle;   // null: error (and check message)


        }


        // ******* Copying and moving objects *********

        public string DoCopy(string handle, string destinationHandle, out string errorMessage)
        {
            // Copies handle into destinationHandle, which is sent in the DESTINATION header. On
            // success it returns the source handle, not a handle for the copy, because the reply
            // body is never read.
            string resultHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;

            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dscgi/ds.py/COPY/";
                postUrl += handle;

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/xml");

                // Set replaces any earlier DESTINATION value, so exactly one destination is sent.
                httpWebRequest.Headers.Set("DESTINATION", destinationHandle);
                LogRequest("DoCopy()", httpWebRequest, "DESTINATION: " + destinationHandle);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                    errorMessage = null;

                    resultHandle = handle; // good
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }

            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return resultHandle;   // null: error (and check message)


        }

        public string DoMove(string handle, string newParentHandle, out string errorMessage)
        {
            // Moves handle from CurrentCollection, sent as the SOURCE header, to newParentHandle,
            // sent as the DESTINATION header, and returns handle on success; whatever
            // CurrentCollection holds at call time is what goes out as the source.
            string resultHandle = null;
            errorMessage = null;

            if (String.IsNullOrEmpty(AuthToken))
            {
                errorMessage =
                    "No authentication token provided (not logged in?)";
                return null;
            }
            if (String.IsNullOrEmpty(DocuShareURL))
            {
                errorMessage =
                    "No DocuShare URL available (not logged in?)";
                return null;
            }

            HttpWebRequest httpWebRequest = null;
            HttpWebResponse httpWebResponse = null;

            try
            {
                // Build URL
                string postUrl = DocuShareURL;
                if (!postUrl.EndsWith(@"/")) postUrl += "/";
                postUrl += "dscgi/ds.py/MOVE/";
                postUrl += handle;

                Uri httpSite = new Uri(postUrl); // URL we are going to contact

                // Create web request for submitting data to server
                httpWebRequest = (HttpWebRequest)WebRequest.Create(httpSite);

                // Set webRequest.ContentLength and other necessary headers
                SetSimpleWebRequest(httpWebRequest, 0, null, "GET", null,
                    "*/*, text/xml");

                httpWebRequest.Headers.Add("SOURCE", CurrentCollection);
                httpWebRequest.Headers.Add("DESTINATION", newParentHandle);
                LogRequest("DoMove()", httpWebRequest, "SOURCE: " + CurrentCollection
                    + "\nDESTINATION: " + newParentHandle);

                // Attempt to get a response from the server
                //
                try
                {
                    httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException wex)
                {
                    httpWebResponse = (HttpWebResponse)wex.Response;
                }
                LogResponse(httpWebResponse);

                if (httpWebResponse.StatusCode >= HttpStatusCode.OK &&
                    httpWebResponse.StatusCode < HttpStatusCode.Ambiguous)
                {
                    LastDateHeader = httpWebResponse.GetResponseHeader("Date");
                    errorMessage = null;

                    resultHandle = handle; // good
                }
                else
                {
                    errorMessage =
                        "HTTP " + httpWebResponse.StatusCode.ToString()
                        + ": " + httpWebResponse.StatusDescription;
                }

            }
            catch (Exception ex)
            {
                errorMessage = ex.ToString();
            }
            finally
            {
                if (httpWebResponse != null) httpWebResponse.Close();
            }

            return resultHandle;   // null: error (and check message)


        }

        /// <summary>
        /// Writes a time-of-day stamp, the action name and the URL on one line, then the details
        /// indented four spaces, with each embedded newline re-indented so multi-line bodies stay
        /// aligned. It flushes every time, so the trace is complete up to the last call even if the
        /// process stops.
        /// </summary>
        private void LogRequest(string action, HttpWebRequest request, string details)
        {
            if (DiagnosticStream == null) return;

            string date = DateTime.Now.ToString("HH:mm:ss.fff ");
            DiagnosticStream.Write(date);
            DiagnosticStream.Write(action);
            DiagnosticStream.Write("  ");
            DiagnosticStream.WriteLine(request.RequestUri.ToString());

            DiagnosticStream.Write("    ");
            DiagnosticStream.WriteLine(details.Replace("\n", "\n    "));

            DiagnosticStream.Flush();
        }

        /// <summary>
        /// Logs the status description and every response header. A null response, from a request
        /// that got no reply, is logged as "(null)", which is why callers may log before checking
        /// for null.
        /// </summary>
        private void LogResponse(HttpWebResponse httpWebResponse)
        {
            if (DiagnosticStream == null) return;

            string date = DateTime.Now.ToString("HH:mm:ss.fff ");
            DiagnosticStream.Write(date);
            DiagnosticStream.Write("Response: ");
            if (httpWebResponse == null)
            {
                DiagnosticStream.WriteLine("(null)");
            }
            else
            {
                DiagnosticStream.WriteLine(httpWebResponse.StatusDescription);

                DiagnosticStream.Write(date);
                DiagnosticStream.WriteLine("Headers: ");
                foreach (string hdr in httpWebResponse.Headers.AllKeys)
                {
                    DiagnosticStream.Write("    ");
                    DiagnosticStream.Write(hdr);
                    DiagnosticStream.Write(": ");
                    // The Set-Cookie value is the session token that becomes AuthToken, so only
                    // asterisks reach the trace.
                    if (hdr.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                        DiagnosticStream.WriteLine("********");
                    else
                        DiagnosticStream.WriteLine(httpWebResponse.Headers[hdr]);
                }
            }
            DiagnosticStream.Flush();
        }

        /// <summary>
        /// Always called with documents from StripNameSpace, so the logged XML shows no namespace
        /// declarations.
        /// </summary>
        private void LogResponse(XmlDocument XMLResponse)
        {
            if (DiagnosticStream == null) return;

            var outXml = new StringBuilder(XMLResponse.OuterXml);

            string date = DateTime.Now.ToString("HH:mm:ss.fff ");
            DiagnosticStream.Write(date);
            DiagnosticStream.WriteLine("XML reply: ");
            DiagnosticStream.Write("    ");
            DiagnosticStream.WriteLine(outXml.Replace("\n", "\n    "));

            DiagnosticStream.Flush();
        }

        // Read the reply and drop namespace declarations so plain XPath works
        private static XmlDocument StripNameSpace(Stream rawStream)
        {
            // Removes every xmlns and xmlns:prefix attribute, and any xsi or xsi:name attribute,
            // together with its quoted value, e.g. <multistatus xmlns="ns"> becomes <multistatus
            // >, so plain XPath without a namespace manager matches element names. An empty body
            // gives an empty document in which every XPath query finds nothing.
            string namespacePattern = "xmlns(:\\w+)?=\"([^\"]+)\"|xsi(:\\w+)?=\"([^\"]+)\"";
            // The reader is not disposed here; the stream belongs to the response, which the
            // calling method closes in its finally block.
            string rawXml = new StreamReader(rawStream).ReadToEnd();
            rawXml = Regex.Replace(rawXml, namespacePattern, string.Empty);

            XmlDocument responseDoc = new XmlDocument();
            // With no resolver, loading never fetches external DTDs or entities.
            responseDoc.XmlResolver = null;
            if (!String.IsNullOrEmpty(rawXml))
                responseDoc.LoadXml(rawXml);
            return responseDoc;
        }

        // Compare the server's dotted version against a target version
        public bool IsVersionOrNewer(string targetVersion)
        {
            // Returns true when DocuShareVersion is at or above targetVersion, comparing
            // dot-separated parts from left to right; returns false when either string is empty.
            if (String.IsNullOrEmpty(DocuShareVersion) || String.IsNullOrEmpty(targetVersion))
                return false;

            string[] serverParts = DocuShareVersion.Split('.');
            string[] targetParts = targetVersion.Split('.');
            int partCount = Math.Max(serverParts.Length, targetParts.Length);

            for (int part = 1; part <= partCount; part++)
            {
                // A part present on one side only decides the result: server 3.1 against target
                // 3.1.4 gives false at part 3, and server 3.1.4 against target 3.1 gives true.
                if (part > serverParts.Length && part <= targetParts.Length) return false;
                if (part <= serverParts.Length && part > targetParts.Length) return true;
                if (part > serverParts.Length && part > targetParts.Length) return true;

                string serverPart = serverParts[part - 1];
                string targetPart = targetParts[part - 1];

                int serverNumber;
                // Numeric parts compare by value, so 10 beats 9. When the server part is numeric
                // but the target part is not, the result is false.
                if (int.TryParse(serverPart, out serverNumber))
                {
                    int targetNumber;
                    if (!int.TryParse(targetPart, out targetNumber)) return false;
                    if (serverNumber > targetNumber) return true;
                    if (serverNumber < targetNumber) return false;
                }
                else
                {
                    // A non-numeric server part ends the comparison with a case-insensitive text
                    // comparison, e.g. "5b" against "5a" gives true and "5a" against "5A" also
                    // gives true.
                    return String.Compare(serverPart, targetPart, true) >= 0;
                }
            }
            // Reached only when every part is equal, e.g. 3.1 against 3.1, which counts as
            // newer-or-equal.
            return true;
        }

    }
}
