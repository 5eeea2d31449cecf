/*
 * Runs the LIST_REND script command. ParseListRenditions reads one handle. EvalListRenditions
 * fetches that document's versions and document tree with a single PROPFIND, prints each version
 * followed by its renditions, and stores the rendition handles in DSItemCount and DSItemHandle. A
 * "/version" suffix on the handle limits the listing to that one version.
 */
using System;
using System.Collections.Generic;
using System.Xml;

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

        //  === EvalListRenditions ===
        /// <summary>
        /// Evaluate a LIST_REND node: list the renditions of every version of a document, or of the
        /// one version a "/version" suffix names. The rendition handles go to DSItem*.
        /// </summary>
        private int EvalListRenditions(CommandNode node, out string errorMessage) {
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            if (DocuXML == null) {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }
            string handle = Substitute(node.args[0]).ToString();
            // This overload also returns the class and index. Any class that is not in
            // ClassDocument fails before the server is asked.
            errorMessage = CorrectHandle(ref handle, out string handleClass, out int handleIndex);
            if (errorMessage == null && !DocuXML.ClassDocument.Contains(handleClass)) {
                errorMessage = "Cannot list renditions of a non-Document class \"" + handleClass + "\"";
            }
            if (errorMessage != null) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            // CorrectHandle keeps a version suffix ("File-12/2"); it is matched against videntifier,
            // as TreeFile does.
            string docHandle = handle;
            string version = null;
            // Only a slash after the first character counts as a version suffix, so "File-12/2"
            // gives docHandle "File-12" and version "2".
            int ver = handle.IndexOf("/");
            if (ver > 0) {
                version = handle.Substring(ver + 1);
                docHandle = handle.Substring(0, ver);
            }
            HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "versions", "document_tree" };
            // The depth-1 PROPFIND asks for versions and document_tree together, so one request is
            // enough for the whole listing.
            XmlDocument results = DocuXML.DoPropFind(docHandle, props, "1", out errorMessage);
            if (results == null) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            // There is no -quiet option, so the listing is always written.
            List<string> renditions = new List<string>();
            bool versionFound = false;
            try {
                // When no propstat has a 200 status, result is null and the next step throws; the
                // catch below turns that into a failure.
                XmlNode result = results.SelectSingleNode("descendant::response/propstat[status='HTTP/1.1 200 OK']");
                XmlNode documentTree = result.SelectSingleNode("./prop/document_tree");
                Write("Renditions of ");
                WriteLine(handle);
                foreach (XmlNode versionItem in result.SelectNodes("./prop/versions/version")) {
                    string versionNumber = versionItem.SelectSingleNode("./videntifier").InnerText;
                    // The version is compared as an exact string with videntifier, so "2" does not
                    // match "2.0".
                    if (version != null && !version.Equals(versionNumber)) {
                        continue;
                    }
                    versionFound = true;
                    string versionHandle = versionItem.SelectSingleNode("./dsref").Attributes["handle"].InnerText;
                    WriteLine("- " + versionItem.SelectSingleNode("./dsref/displayname").InnerText + " (" + docHandle + "/" + versionNumber + ")");
                    // The document_tree entry of this version holds its rendition and
                    // preferred_rendition children.
                    XmlNode versionNode = documentTree.SelectSingleNode("./*/handle/dsref[@handle='" + versionHandle + "']").ParentNode.ParentNode;
                    foreach (XmlNode rendition in versionNode.SelectNodes("./*[self::rendition or self::preferred_rendition]")) {
                        string renditionHandle = rendition.SelectSingleNode("./handle/dsref").Attributes["handle"].InnerText;
                        renditions.Add(renditionHandle);
                        Write("\t" + rendition.SelectSingleNode("./handle/dsref/displayname").InnerText + " (" + renditionHandle + ")");
                        WriteLine(rendition.Name == "preferred_rendition" ? " [preferred]" : "");
                    }
                }
            }
            catch (Exception ex) {
                errorMessage = node.name + ": " + ex.Message;
                SetRegistryForError(node.name);
                return -1;
            }
            // The header line has already been printed when a requested version turns out to be
            // absent; the command still fails.
            if (version != null && !versionFound) {
                errorMessage = node.name + ": No such Version: " + handle;
                SetRegistryForError(node.name);
                return -1;
            }
            // DSItemHandle holds the renditions of every listed version, in listing order.
            // DSObject gets the full handle, including any version suffix.
            DSItemCount = renditions.Count;
            DSItemHandle = renditions.ToArray();
            SetVariable("DSHandle", handleIndex);
            SetVariable("DSObject", handle);
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
    }
}
