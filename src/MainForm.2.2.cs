using System;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseListRenditions ===
        /// <summary>
        /// Parse a LIST_REND command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseListRenditions(out string errorMessage) {
            // LIST_REND takes exactly one handle. There is no -quiet option, so -q is rejected as
            // an unknown option.
            CommandNode node = new CommandNode(TokenType._ListRenditions,
                                               EvalListRenditions,
                                               lex.TokenContents, lex.LineNumber);
            string parameter = lex.NextWordOnLine();
            while (!String.IsNullOrEmpty(parameter)) {
                if (parameter.StartsWith("#")) {
                    lex.RestOfLine();
                    parameter = null;
                    break;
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
                else if (node.args.Count == 0) {
                    node.args.Add(parameter);
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                parameter = lex.NextWordOnLine();
            }
            // The handle is mandatory here; no current-collection default applies.
            if (node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing handle value";
                return null;
            }
            errorMessage = null;
            return node;
        }
    }
}
