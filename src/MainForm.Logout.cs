/*
 * Implements LOGOUT, which accepts only -q and no arguments and ends the current session locally.
 * EvalLogout rebuilds the lower-case host/user key that LoginContext used and removes that entry
 * from Contexts. It then resets the status bar fields and sets DocuXML to null. Nothing shown here
 * sends a request to the server.
 */
using System;
using System.Collections.Generic;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseLogout ===
        /// <summary>
        /// Parse a LOGOUT command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseLogout(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Logout,
                                               EvalLogout,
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
            // Plain words are collected and then rejected here, so 'LOGOUT x' fails only after the
            // whole line is read.
            if (node.args.Count > 0) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }

        //  === EvalLogout ===
        /// <summary>
        /// Evaluate a node in the DorsaZo command tree.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int EvalLogout(CommandNode node, out string errorMessage) {
            // USAGE: LOGOUT [-q]
            // Discard login state

            // Check for user interrupt during loop and abort if true.
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }

            // Logging out with no session counts as success.
            if (DocuXML == null) {
                errorMessage = null;
                return 0;
            }

            // Must match the key built at login; entries that MAPSERVER stored under other names
            // stay in Contexts.
            Uri current = new Uri(DocuXML.DocuShareURL);
            string contextKey = current.Host + "/" + DocuXML.UserName;
            contextKey = contextKey.ToLower();

            if (Contexts.ContainsKey(contextKey)) {
                Contexts.Remove(contextKey);
            }

            ToolStripStatus.Text = "Not connected";
            ToolStripStatusOffline.Visible = true;
            ToolStripStatusOnline.Visible = false;
            ToolStripCollection.Text = "";
            ToolStripCollection.Visible = false;
            ToolStripURL.Text = string.Empty;

            // Nothing is printed and the registry status is not touched, so -q has no visible
            // effect.
            this.DocuXML = null;

            errorMessage = null;
            return 0;
        }
    }
}
