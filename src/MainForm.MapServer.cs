/*
 * Implements MAPSERVER, which either lists the stored sessions or stores the current session in
 * Contexts under a chosen name. ParseMapServer accepts -list with no arguments, or one or two
 * words: a server name and an optional account. EvalMapServer builds a lower-case name/account
 * key, defaulting the account to the session's user name, and assigns DocuXML to that key. Any
 * session already stored under it is replaced.
 */
using System;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form
    {

        //===========Evaluator Methods==========

        //  === ParseMapServer ===
        /// <summary>
        /// Parse an MAPSERVER command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseMapServer(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Mapserver,
                                               EvalMapServer,
                                               lex.TokenContents, lex.LineNumber);
            string parameter = lex.NextWordOnLine();
            while (!String.IsNullOrEmpty(parameter)) {
                if (parameter.StartsWith("#")) {
                    lex.RestOfLine();
                    parameter = null;
                    break;
                }
                else if (String.Equals("-list", parameter, StringComparison.OrdinalIgnoreCase)) {
                    node.listed = true;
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
                else if (node.args.Count < 2) {
                    node.args.Add(parameter);
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                parameter = lex.NextWordOnLine();
            }
            // -list excludes a name; without -list a server name is required.
            if (node.listed) {
                if (node.args.Count > 0) {
                    errorMessage = "Syntax error: " + node.name + " -list: excess arguments";
                    return null;
                }
            }
            else if (node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing serverName";
                return null;
            }
            errorMessage = null;
            return node;
        }

        //  === EvalMapServer ===
        /// <summary>
        /// Evaluate a MAPSERVER node: list the sessions, or register the current one under a name.
        /// </summary>
        private int EvalMapServer(CommandNode node, out string errorMessage) {
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            // Listing works without a login, so it is checked before DocuXML.
            if (node.listed) {
                WriteContextList();
                errorMessage = null;
                return 0;
            }
            if (DocuXML == null) {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }
            // Keyed lower-case "name/account" like LOGIN's "host/user", so SWITCHTO and the REPLICATE
            // server key reach it. The account defaults to the session's user name.
            string account = node.args.Count > 1 ? Substitute(node.args[1]).ToString() : DocuXML.UserName;
            // Example: 'MAPSERVER Prod' with user Bob gives key 'prod/bob', and 'MAPSERVER Prod
            // svc' gives 'prod/svc'.
            string key = (Substitute(node.args[0]).ToString() + "/" + account).ToLower();
            // The indexer overwrites an existing entry, so mapping a name twice keeps only the
            // later session.
            Contexts[key] = DocuXML;
            // There is no -quiet option, so the mapping is always reported.
            Write("Mapped " + key + " to ");
            WriteLine(DocuXML.DocuShareURL);
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
    }
}
