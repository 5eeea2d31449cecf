using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseLogin ===
        /// <summary>
        /// Parse a LOGIN command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseLogin(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Login,
                                               EvalLogin,
                                               lex.TokenContents, lex.LineNumber);
            string parameter = lex.NextWordOnLine();
            while (!String.IsNullOrEmpty(parameter)) {
                if (parameter.StartsWith("#")) {
                    lex.RestOfLine();
                    parameter = null;
                    break;
                }
                else if (String.Equals("-quiet", parameter, StringComparison.OrdinalIgnoreCase)
                      || String.Equals("-q", parameter, StringComparison.OrdinalIgnoreCase)) {
                    node.quiet = true;
                }
                else if (String.Equals("-help", parameter, StringComparison.OrdinalIgnoreCase)
                      || String.Equals("-h", parameter, StringComparison.OrdinalIgnoreCase)
                      || String.Equals(parameter, "-?")) {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else if (parameter.StartsWith("-")) {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + parameter;
                    return null;
                }
                else {
                    node.args.Add(parameter);
                }
                parameter = lex.NextWordOnLine();
            }
            // Up to four words are accepted and their form is not checked here; EvalLogin decides
            // which word is which.
            if (node.args.Count > 4) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }

        //  === EvalLogin ===
        /// <summary>
        /// Evaluate a node in the DorsaZo command tree.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int EvalLogin(CommandNode node, out string errorMessage) {
            // USAGE: LOGIN [-q] [{ url username password [domain] }]
            // Log in to a DocuShare server

            // Check for user interrupt during loop and abort if true.
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }

            string url = GetRegistryStr("server");
            string usrname = null;
            string password = null;
            string domain = null;
            for (int j = 0; j < node.args.Count; j++) {
                string unquoted = Substitute(node.args[j]).ToString();

                if (unquoted.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                 || unquoted.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    url = unquoted;
                }
                else if (usrname == null) {
                    usrname = unquoted;
                }
                else if (password == null) {
                    password = unquoted;
                }
                else if (domain == null) {
                    domain = unquoted;
                }
            }
            // The domain always defaults here, so a missing domain by itself never opens the
            // dialog.
            if (domain == null) {
                domain = "DocuShare";
            }

            // Password is tested only for null, so an explicit empty password does not force the
            // dialog, while an empty URL or user name does.
            if (String.IsNullOrEmpty(url)
             || String.IsNullOrEmpty(usrname)
             || password == null
             || String.IsNullOrEmpty(domain)) {
                using LoginForm loginPanel = new LoginForm();
                if (!String.IsNullOrEmpty(url)) {
                    loginPanel.TextURL.Text = url;
                }
                if (!String.IsNullOrEmpty(usrname)) {
                    loginPanel.TextUsername.Text = usrname;
                }
                if (!String.IsNullOrEmpty(password)) {
                    loginPanel.TextPassword.Text = password;
                }
                if (!String.IsNullOrEmpty(domain)) {
                    loginPanel.TextDomain.Text = domain;
                }
                // A result other than OK or Cancel keeps the current values, and login is
                // attempted with them.
                DialogResult dialogResult = loginPanel.ShowDialog();
                if (dialogResult == DialogResult.OK) {
                    url = loginPanel.TextURL.Text;
                    usrname = loginPanel.TextUsername.Text;
                    password = loginPanel.TextPassword.Text;
                    domain = loginPanel.TextDomain.Text;
                }
                else if (dialogResult == DialogResult.Cancel) {
                    // Cancel also clears isRunning, so every later command's user-abort check
                    // fails too, not just this one.
                    this.isRunning = false;
                    errorMessage = "User abort";
                    return -1;
                }
            }

            return LoginContext(node, new ObrefenHttpXML(), url, usrname, password, domain, out errorMessage);
        }

        //  === LoginContext ===
        /// <summary>
        /// Authenticate context and make it the current session (shared by LOGIN and WEBLOGIN).
        /// </summary>
        private int LoginContext(CommandNode node, ObrefenHttpXML context, string url, string usrname, string password, string domain, out string errorMessage) {
            // responseStatus goes into DSStatus whether or not authentication worked, so a script
            // can inspect it after a failure.
            string token = context.GetAuthToken(url, usrname, password, domain, diagnosticStream, out errorMessage, out int responseStatus);
            SetVariable("DSStatus", responseStatus);

            if (String.IsNullOrEmpty(token)) {
                if (String.IsNullOrEmpty(errorMessage)) {
                    errorMessage = "(No error reported.)";
                }
                // This failure returns 2, and the schema and server-detail failures below return 3
                // and 4 rather than -1; none of these paths set the registry error status.
                errorMessage = "Could not login to DocuShare: " + StripStackTrace(errorMessage);
                ToolStripStatus.Text = "Not connected";
                ToolStripStatusOffline.Visible = true;
                ToolStripStatusOnline.Visible = false;
                return 2;
            }

            Uri current = new Uri(context.DocuShareURL);
            string contextKey = current.Host + "/" + usrname;
            contextKey = contextKey.ToLower();

            // Removing first lets a repeat login for the same host and user replace the stored
            // session, since Add throws on a duplicate key.
            if (Contexts.ContainsKey(contextKey)) {
                Contexts.Remove(contextKey);
            }
            Contexts.Add(contextKey, context);

            // DocuXML must be set before GetSchema and GetServerDetails, because GetServerDetails
            // queries through DocuXML rather than its context parameter. Both failure paths reset
            // it to null, while the session stays in Contexts.
            this.DocuXML = context;

            {
                // Only whether a schema comes back matters here; the schema itself is discarded,
                // and errorMessage holds GetSchema's reason on failure.
                var schema = this.DocuXML.GetSchema(out errorMessage, out int schemaStatus);
                if (schema == null) {
                    this.DocuXML = null;
                    return 3;
                }
            }

            if (!GetServerDetails(this.DocuXML, out errorMessage)) {
                this.DocuXML = null;
                return 4;
            }

            int handleIndex;
            {
                // prepare some Variable updates for user programming
                this.CorrectHandle(ref token, out handleIndex);
                SetVariable("DSHandle", handleIndex);
                SetVariable("DSObject", token);
            }
            this.DocuXML.UserHandle = token;
            this.DocuXML.UserIndex = handleIndex;
            this.DocuXML.UserName = usrname;

            ToolStripStatus.Text = "Connected";
            ToolStripURL.Text = this.DocuXML.DocuShareURL;
            ToolStripStatusOffline.Visible = false;
            ToolStripStatusOnline.Visible = true;
            ToolStripCollection.Text = "Home";
            ToolStripCollection.Visible = true;

            // Missing string details print '(unknown)'; the read-only flag is a bool and always
            // prints True or False.
            if (!node.quiet) {
                Write(token);
                WriteLine(" logged in");
                Write("Server version: ");
                WriteLine(this.DocuXML.DocuShareVersion ?? "(unknown)");
                Write("Server build  : ");
                WriteLine(this.DocuXML.DocuShareBuild ?? "(unknown)");
                Write("Server edition: ");
                WriteLine(this.DocuXML.DocuShareEdition ?? "(unknown)");
                Write("Server patches: ");
                WriteLine(this.DocuXML.DocuSharePatches ?? "(unknown)");
                Write("Server is read-only: ");
                WriteLine(this.DocuXML.DocuShareIsReadOnly.ToString());
                Write("Server license period: ");
                WriteLine(this.DocuXML.DocuShareLicensePeriod ?? "(unknown)");
            }
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
        #region METHODS

        // === GetServerDetails ===
        /// <summary>
        /// Query the server for its details.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private bool GetServerDetails(ObrefenHttpXML context, out string errorMessage) {
            // Each requested property matches one case in the switch below, which copies it onto
            // the session.
            HashSet<String> listProperties = new HashSet<String>(StringComparer.OrdinalIgnoreCase) {
                "buildnumber", "clientlicense", "edition", "patchesinstalled", "read_only", "version"
            };
            // Queries the object named Server through DocuXML, which LoginContext has already set
            // to the same session as context.
            XmlDocument mystats = DocuXML.DoPropFind("Server",
                                                        listProperties,
                                                        "0",
                                                        out errorMessage);
            if (mystats == null) {
                return false;
            }

            try {
                XmlNodeList responses = mystats.SelectNodes("//multistatus/response/propstat");

                // FIND PROP EXPECTED
                XmlNodeList props = null;
                // Unlike RecurseParents, non-OK groups are ignored silently, and props here holds
                // the property elements themselves rather than their prop parents.
                foreach (XmlNode propstat in responses) {
                    String status = propstat.SelectSingleNode("./status").InnerText;
                    if (ObrefenHttpXML.HTTPOK.IsMatch(status)) {
                        props = propstat.SelectNodes("./prop/*");
                    }
                }
                // Returns false with errorMessage as DoPropFind left it.
                if (props == null) {
                    return false;
                }

                foreach (XmlNode one in props) {
                    switch (one.Name) {
                        case "buildnumber":
                            context.DocuShareBuild = one.InnerText;
                            break;
                        case "edition":
                            context.DocuShareEdition = one.InnerText;
                            break;
                        case "patchesinstalled":
                            context.DocuSharePatches = one.InnerText;
                            break;
                        case "version":
                            context.DocuShareVersion = one.InnerText;
                            break;
                        case "read_only":
                            // Any text other than '0' counts as read-only, including an empty
                            // element.
                            context.DocuShareIsReadOnly = one.InnerText != "0";
                            break;
                        case "clientlicense":
                            XmlNode dateframe = one.SelectSingleNode("./effectivedates");
                            if (dateframe != null) {
                                XmlNode dstart = dateframe.SelectSingleNode("./start");
                                XmlNode dend = dateframe.SelectSingleNode("./end");
                                if (dstart != null) {
                                    // The 'T' between date and time becomes a space; with both
                                    // dates the text reads 'start until end', and with only an end
                                    // it reads ' until end'.
                                    context.DocuShareLicensePeriod = dstart.InnerText.Replace("T", " ");
                                }
                                if (dend != null) {
                                    context.DocuShareLicensePeriod = (context.DocuShareLicensePeriod??String.Empty)
                                                                    + " until " + dend.InnerText.Replace("T", " ");
                                }
                            }
                            break;
                    }
                }
                return true;

            }
            catch (Exception ex) {
                if (String.IsNullOrEmpty(errorMessage)) {
                    errorMessage = ex.Message;
                }
                else {
                    errorMessage = errorMessage + ", " + ex.Message;
                }
                return false;
            }
        }


        // === StripStackTrace ===
        /// <summary>
        /// Remove the .Net stack trace data from error messages
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private static String StripStackTrace(String message) {
            // Cuts at the first line break followed by optional indentation and 'at ', where .NET
            // stack frames begin, so 'Timeout\r\n   at X.Y()' becomes 'Timeout'. A message without
            // such a line is returned whole.
            Regex remove = new Regex(@"[\r\n]+[\t ]*at ");
            Match rem = remove.Match(message);
            if (rem.Success) {
                return message.Substring(0, rem.Index);
            }
            else {
                return message;
            }
        }
        #endregion
    }
}
