/*
 * Implements the LOPEN command in two stages. ParseLOpen reads the words after the command token
 * from the lexer and builds a CommandNode bound to EvalLOpen. EvalLOpen runs that node later.
 * Parsing accepts -q or -quiet, treats -help, -h or -? as a request to open the manual section and
 * stop, rejects any other dash option, and requires exactly one plain word. Evaluation expands
 * variables in that word and makes a relative path absolute against the process's current
 * directory. It records the outcome in the registry through SetRegistryClear or
 * SetRegistryForError, then passes the path and its extension to OpenThisFile.
 */
using System;
using System.IO;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {
        //===========Evaluator Methods==========

        //  === ParseLOpen ===
        /// <summary>
        /// Parse an LOPEN command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseLOpen(out string errorMessage) {
            // The node carries EvalLOpen as its evaluator so the command tree can run it later;
            // node.name from this node is what the messages below report.
            CommandNode node = new CommandNode(TokenType._LOpen,
                                               EvalLOpen,
                                               lex.TokenContents, lex.LineNumber);
            string parameter = lex.NextWordOnLine();
            while (!String.IsNullOrEmpty(parameter)) {
                // A word starting with '#' begins a comment: the rest of the line is consumed so
                // none of it is read as an argument, and the loop ends.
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
                    // Help returns null with a message, so parsing stops exactly as it does on a
                    // syntax error.
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else if (parameter.StartsWith("-")) {
                    // Tested after the known options, so any other word starting with '-' is
                    // rejected rather than taken as a filename.
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + parameter;
                    return null;
                }
                else {
                    node.args.Add(parameter);
                }
                parameter = lex.NextWordOnLine();
            }
            // The count is checked only after the whole line is read, so 'LOPEN a b' reads both
            // words and then fails on the excess check.
            if (node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing local filename";
                return null;
            }
            if (node.args.Count > 1) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }
            errorMessage = null;
            return node;
        }

        //  === EvalLOpen ===
        /// <summary>
        /// Evaluate a node in the DorsaZo command tree.
        /// The command node has a parameter for selecting a local file.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private int EvalLOpen(CommandNode node, out string errorMessage) {
            // USAGE: LOPEN [-q] localfile
            // Starts a file associated with an extension
            // ... the resulting associated application must handle the input file.

            // Check for user interrupt during loop and abort if true.
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }

            // The word is stored unexpanded at parse time and variables are substituted only now,
            // so their run-time values are used; an expansion to empty fails as a null argument.
            string localPath = Substitute(node.args[0]).ToString();
            if (String.IsNullOrEmpty(localPath)) {
                errorMessage = node.name + ": null argument";
                return -1;
            }

            // Example: with current directory C:\work, 'report.pdf' becomes C:\work\report.pdf; a
            // rooted path is kept as given.
            if (!Path.IsPathRooted(localPath)) {
                localPath = Path.Combine(Directory.GetCurrentDirectory(), localPath);
            }
            // Existence is checked first so a missing file fails with a clear message and the
            // registry error status before any attempt to open it.
            if (File.Exists(localPath)) {
                SetRegistryClear(node.name);
            }
            else {
                SetRegistryForError(node.name);
                errorMessage = node.name + ": Cannot find file: " + localPath;
                return -1;
            }

            // GetExtension keeps the leading dot, as in '.pdf', and gives an empty string when the
            // name has no extension.
            string ext = Path.GetExtension(localPath);
            return OpenThisFile(localPath, ext, out errorMessage);
        }
    }
}
