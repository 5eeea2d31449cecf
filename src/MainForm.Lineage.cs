/*
 * Implements LINEAGE, which lists the chain of ancestors of one object on the logged-in server.
 * ParseLineage accepts -q and at most one handle word. EvalLineage falls back to the current
 * collection, validates the handle, resets DSHandle and DSObject, and starts RecurseParents with
 * fresh ParentHandles and DSPath fields. Each RecurseParents call fetches the handle and parents
 * properties of one object, appends its handle to ParentHandles, prepends its cleaned title to
 * DSPath, and calls itself on the first parent found, so the list runs upward from the starting
 * object. Afterwards EvalLineage copies the collected handles into DSItemCount and DSItemHandle;
 * CleanSubject makes titles fit for a Windows path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseLineage ===
        /// <summary>
        /// Parse a LINEAGE command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseLineage(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Lineage,
                                               EvalLineage,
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
                else if (node.args.Count < 1) {
                    node.args.Add(parameter);
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                parameter = lex.NextWordOnLine();
            }
            errorMessage = null;
            return node;
        }

        //  === EvalLineage ===
        /// <summary>
        /// Evaluate a node in the DorsaZo command tree.
        /// </summary>
        /// <param name="node"></param>
        /// <returns>0 on success, or -1 on failure.</returns>
        private int EvalLineage(CommandNode node, out string errorMessage) {
            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            if (DocuXML == null) {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            // With no argument the lineage starts at the session's current collection.
            string restHandle = DocuXML.CurrentCollection;
            if (node.args.Count > 0) {
                restHandle = Substitute(node.args[0]).ToString();
            }
            // CorrectHandle may rewrite restHandle in place; a non-empty return is its error text.
            errorMessage = this.CorrectHandle(ref restHandle);
            if (!String.IsNullOrEmpty(errorMessage)) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            // Clear in case there is an error.
            SetVariable("DSHandle", 0);
            SetVariable("DSObject", String.Empty);

            // ParentHandles and DSPath are fields that RecurseParents appends to and builds during
            // the recursion, so they must be reset here before each run.
            ParentHandles = new ArrayList();
            DSPath = null;
            int outcome = RecurseParents(node, restHandle, true, out errorMessage);
            // Copied even when the walk stopped with an error, so DSItemHandle holds whatever
            // ancestors were collected up to that point.
            this.DSItemCount = ParentHandles.Count;
            this.DSItemHandle = (String[])ParentHandles.ToArray(typeof(String));

            return outcome;
        }

        //  === RecurseParents ===
        /// <summary>
        /// write a list of the Ancestors of a single DocuShare object (but note that there should be only one).
        /// </summary>
        /// <param name="node"></param>
        /// <param name="origHandle"></param>
        /// <param name="topLevel"></param>
        /// <param name="errorMessage"></param>
        /// <returns>0 on success, or -1 on failure</returns>
        private int RecurseParents(CommandNode node, String origHandle, bool topLevel, out string errorMessage) {
            String cleanHandle = origHandle;
            String handleClass;
            // This overload also reports the handle's class, but only the corrected handle is used
            // below.
            errorMessage = this.CorrectHandle(ref cleanHandle, out handleClass);
            if (!String.IsNullOrEmpty(errorMessage)) {
                errorMessage = "Not a handle: " + origHandle;
                SetRegistryForError(node.name);
                return -1;
            }

            // Only the handle and parents properties are requested for this object.
            HashSet<String> listProperties = new HashSet<String>(StringComparer.OrdinalIgnoreCase) {
                "handle", "parents"
            };
            XmlDocument mystats = DocuXML.DoPropFind(cleanHandle, listProperties, "0", out errorMessage);
            if (mystats == null) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            try {
                // Each propstat groups properties that share one HTTP status; the loop keeps the
                // prop nodes of the last OK group and collects errors from groups that are neither
                // OK nor 404.
                XmlNodeList responses = mystats.SelectNodes("//multistatus/response/propstat");

                // FIND PROP EXPECTED
                // (of those returned, there may be HTTP 404 Not Found if the property
                // is not valid for this type of object)
                XmlNodeList props = null;
                foreach (XmlNode propstat in responses) {
                    String status = propstat.SelectSingleNode("./status").InnerText;
                    if (ObrefenHttpXML.HTTPOK.IsMatch(status)) {
                        // good property status
                        props = propstat.SelectNodes("./prop");
                    }
                    else if (!ObrefenHttpXML.HTTP404.IsMatch(status)) {
                        // bad property status
                        foreach (XmlNode one in propstat.SelectNodes("./prop/*")) {
                            String prop = one.Name;
                            // Builds a comma-separated list such as 'Could not retrieve a: s1,
                            // Could not retrieve b: s2'.
                            if (String.IsNullOrEmpty(errorMessage)) {
                                errorMessage = String.Empty;
                            }
                            else {
                                errorMessage += ", ";
                            }
                            errorMessage += "Could not retrieve " + prop + ": " + status;
                        }
                    }
                }
                // Any bad status fails the whole call, even if another group returned OK.
                if (!String.IsNullOrEmpty(errorMessage)) {
                    SetRegistryForError(node.name);
                    return -1;
                }
                // With no OK group nothing is added and success is returned; at the top level this
                // also leaves the registry status and the just-reset DSHandle and DSObject as they
                // are.
                if (props == null) {
                    if (!node.quiet) {
                        Write("No properties returned for ");
                        WriteLine(cleanHandle);
                    }
                    return 0;   // it is not an error if the resource does not exist
                }

                // extract the required handle
                var thisHandle = props[0].SelectSingleNode("./handle/dsref").Attributes["handle"].Value;
                var thisTitle = props[0].SelectSingleNode("./handle/dsref/displayname").InnerText;
                // Added before recursing, so index 0 is the starting object and each later entry
                // is one level higher.
                ParentHandles.Add(thisHandle);

                // Only the first call prints the header, sets DSHandle and DSObject, and clears
                // the registry status; deeper calls just add their own line.
                if (topLevel) {
                    if (!node.quiet) {
                        Write("Ancestral Hierarchy of ");
                        Write(thisHandle);
                        Write(" (");
                        Write(DocuXML.DocuShareURL);
                        WriteLine(")");
                        WriteLine();
                    }
                    {
                        // prepare some Variable updates for user programming
                        int handleIndex;
                        // The return value is ignored because the handle comes from the server
                        // reply; handleIndex receives the int stored in DSHandle.
                        this.CorrectHandle(ref thisHandle, out handleIndex);
                        SetVariable("DSHandle", handleIndex);
                        SetVariable("DSObject", thisHandle);
                    }
                    SetRegistryClear(node.name);
                    errorMessage = null;
                }
                if (!node.quiet) {
                    Write(thisHandle);
                    Write(": ");
                    WriteLine(thisTitle);
                }

                // build local directory path
                if (String.IsNullOrEmpty(DSPath)) {
                    DSPath = CleanSubject(thisTitle);
                }
                else {
                    DSPath = CleanSubject(thisTitle) + "\\" + DSPath;
                }

                // find parents
                foreach (XmlNode one in props) {

                    foreach (XmlNode next in one.ChildNodes) {
                        var nextProp = next.Name;

                        if (nextProp == "parents") {
                            // dsref item (recurse parents)
                            var nextList = next.SelectNodes("./dsref");
                            if (nextList != null && nextList.Count > 0) {
                                var nextHandle = nextList[0].Attributes["handle"].Value;
                                return RecurseParents(node, nextHandle, false, out errorMessage);
                            }
                        }
                    }
                }

            } catch (Exception ex) {
                // An error text gathered earlier is kept and the exception message appended after
                // a comma.
                if (String.IsNullOrEmpty(errorMessage)) {
                    errorMessage = ex.Message;
                }
                else {
                    errorMessage = errorMessage + ", " + ex.Message;
                }
                SetRegistryForError(node.name);
                return -1;
            }
            // Reached when no parents element holds a dsref, which ends the recursion.
            return 0;
        }

        #region convert DS Title into DS file path
        //  === CleanSubject ===
        /// <summary>
        ///  convert an arbitary text string (such as DocuShare HTML-decorated Title) into a
        ///  Windows-compatible filename.
        /// </summary>
        /// <param name="dirty"></param>
        /// <returns>cleaned-up title</returns>
        private string CleanSubject(string dirty) {

            // The pattern is anchored at the end, so only one trailing tag is removed:
            // 'Report<br>' becomes 'Report', while earlier tags stay and get their angle brackets
            // replaced below.
            Regex stripHTML = new Regex("<[^<>]*>$");      // in case the Description has superfluous <></> stuff
            string cleans = stripHTML.Replace(dirty, String.Empty).Trim();

            // Each character Windows forbids in file names is swapped for an allowed one; for
            // example 'A/B: C?' becomes 'A-B; C+'.
            return cleans.Replace("/", "-")
                         .Replace(":", ";")
                         .Replace("|", "-")
                         .Replace("<", "(")
                         .Replace(">", ")")
                         .Replace("*", "+")
                         .Replace("?", "+")
                         .Replace(@"\", "-")
                         .Replace("\"", "'");
        }
        #endregion
    }
}
