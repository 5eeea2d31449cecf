/*
 * Implements the LOCK command, which asks the logged-in server to lock one object. ParseLock
 * accepts -q and requires exactly one handle word. EvalLock expands variables in the handle,
 * normalizes it with CorrectHandle, and calls DoLock on the current session. On success, the
 * handle DoLock returns is printed unless -q is given and is stored in DSHandle and DSObject, and
 * the registry status is cleared. Each failure sets the registry error status instead.
 */
using System;

using Microsoft.Win32;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseLock ===
        /// <summary>
        /// Parse a LOCK command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseLock(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Lock,
                                               EvalLock,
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
            // Both count checks run after the whole line is read; one handle is required.
            if (node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing handle value";
                return null;
            }
            if (node.args.Count > 1) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }

        //  === EvalLock ===
        /// <summary>
        /// Evaluate a node in the DorsaZo command tree.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int EvalLock(CommandNode node, out string errorMessage) {
            // USAGE: LOCK [-q] { handle }
            // Lock the given handle on the server

            // Check for user interrupt during loop and abort if true.
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            else if (DocuXML == null) {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            // Variables are expanded at run time, and CorrectHandle may rewrite the handle in
            // place.
            string restHandle = Substitute(node.args[0]).ToString();
            errorMessage = this.CorrectHandle(ref restHandle);
            // Unlike LINEAGE, any non-null return counts as an error here, even an empty string.
            if (errorMessage != null) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            // An empty or null result means failure, and errorMessage from DoLock carries the
            // reason.
            string ownerHandle = DocuXML.DoLock(restHandle, out errorMessage);
            if (!String.IsNullOrEmpty(ownerHandle)) {
                if (!node.quiet) {
                    Write(restHandle);
                    Write(" locked by ");
                    WriteLine(ownerHandle);
                }
            }
            else {
                // The message is printed even with -q, and returned without the command-name
                // prefix used for other errors.
                WriteLine(errorMessage);
                SetRegistryForError(node.name);
                return -1;
            }
            {
                // prepare some Variable updates for user programming
                int handleIndex;
                // DSObject receives the handle DoLock returned, the one printed after 'locked by',
                // not the handle that was locked.
                this.CorrectHandle(ref ownerHandle, out handleIndex);
                SetVariable("DSHandle", handleIndex);
                SetVariable("DSObject", ownerHandle);
            }
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
    }
}
