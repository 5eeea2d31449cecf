/*
 * Implements MKDIR, which creates a collection, or a collection-derived custom object, inside the
 * current collection of the logged-in session. ParseMkdir takes the first plain word as the title,
 * an optional -type=ClassName, and any later words as propName=propValue pairs. EvalMkdir expands
 * variables and checks the class against DocuXML.ClassCollection and each property against
 * DocuXML.ClarifyProperties. It converts date values to the format that PropertyFormat names, then
 * calls DoMkdir with the assembled property map. The new handle goes to DSHandle and DSObject and
 * is printed unless -q is given.
 */
using System;
using System.Collections.Generic;

namespace DorsaZo {
    public partial class MainForm : System.Windows.Forms.Form {

        //===========Evaluator Methods==========

        //  === ParseMkdir ===
        /// <summary>
        /// Parse an MKDIR command
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseMkdir(out string errorMessage) {
            CommandNode node = new CommandNode(TokenType._Mkdir,
                                               EvalMkdir,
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
                else if (parameter.StartsWith("-type=", StringComparison.OrdinalIgnoreCase)) {
                    // Split into at most two parts, so '-type=a=b' keeps 'a=b' as the class name,
                    // while a bare '-type=' leaves an empty second part and is rejected.
                    string[] parts = parameter.Split(new char[] { '=' }, 2);
                    if (!String.IsNullOrEmpty(parts[1])) {
                        node.customObject = parts[1];
                    }
                    else {
                        errorMessage = "Syntax error: " + node.name + ": custom collection type name missing: " + parameter;
                        return null;
                    }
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
                else if (node.args.Count > 0 && !parameter.Contains("=")) {
                    errorMessage = "Syntax error: " + node.name + ": property missing '='; should be: propName=propValue";
                    return null;
                }
                else {
                    node.args.Add(parameter);
                }
                parameter = lex.NextWordOnLine();
            }
            if (node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing collection name";
                return null;
            }
            errorMessage = null;
            return node;
        }

        // === EvalMkDir ===
        /// <summary>
        /// 
        /// USAGE: MKDIR name [-type=custom.Collection] [properties...]
        /// 
        /// Create a Collection-derived object in the current collection.
        /// The handle of the resource created is written to the output and to DSObject.
        ///<example>
        ///   cd /library-1/
        ///   mkdir Happy -type=custom.PeoplePlace
        ///   cd happy-...
        ///   mkdir Unhappy -type=custom.PeoplePlace active_state=violation due_date=28/01/1756
        ///</example>
        /// </summary>
        /// <param name="node"></param>
        /// <param name="errorMessage"></param>
        /// <returns>0 on success, or -1 on failure</returns>
        private int EvalMkdir(CommandNode node, out string errorMessage) {

            if (!isRunning) {
                errorMessage = "User abort";
                return -1;
            }

            if (DocuXML == null) {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            if (String.IsNullOrEmpty(this.DocuXML.CurrentCollection)) {
                errorMessage = node.name + ": No current collection; you must CD before attempting MKDIR";
                SetRegistryForError(node.name);
                return -1;
            }

            string title = Substitute(node.args[0]).ToString();
            string className = "Collection";
            // typeDerived is the lower-case name used for lookups; className keeps its case for
            // DoMkdir and for messages.
            string typeDerived = className.ToLower();
            if (!String.IsNullOrEmpty(node.customObject)) {
                // check for a custom object upon which to base this new Collection
                className = Substitute(node.customObject).ToString();
                if (String.IsNullOrEmpty(className)) {
                    errorMessage = node.name + ": custom object name is empty";
                    SetRegistryForError(node.name);
                    return -1;
                }
                typeDerived = className.ToLower();
                // The lookup uses the lower-cased name, so 'Custom.PeoplePlace' and
                // 'custom.peopleplace' are checked the same way.
                if (!DocuXML.ClassCollection.Contains(typeDerived)) {
                    errorMessage = node.name + ": custom object name is not a Collection-derived custom object: " + className;
                    SetRegistryForError(node.name);
                    return -1;
                }
            }

            // The title is always sent as displayname. Later entries use Add, which throws on a
            // duplicate key, such as a property given twice.
            var propertyList = new Dictionary<String, String>() {
                { "displayname", title }
            };

            if (node.args.Count > 1) {
                for (int j = 1; j < node.args.Count; j++) {
                    // The parser ensured every word here has '=', so assignment[1] exists. The lookup
                    // key has the form "custom.peopleplace.due_date".
                    var assignment = ((String)node.args[j]).Split(new char[] { '=' }, 2);
                    String propName = typeDerived + "." + assignment[0].ToLower();
                    // Property names are matched by lower-casing them, but an unknown name is
                    // reported with the case the user typed.
                    if (!DocuXML.ClarifyProperties.ContainsKey(propName)) {
                        errorMessage = node.name + ": Not a recognized property: " + className + "." + assignment[0];
                        SetRegistryForError(node.name);
                        return -1;
                    }
                    string val = Substitute(assignment[1]).ToString();
                    // date, time conversion if required
                    if (DocuXML.PropertyFormat.ContainsKey(propName)) {
                        string dateFormat = DocuXML.PropertyFormat[propName];
                        if (String.Equals(dateFormat, "iso8601")) {
                            DateTime raw;
                            if (DateTime.TryParse(val, out raw)) {
                                // The parsed value is taken as local time and converted to UTC, so
                                // 14:30 in a zone one hour ahead of UTC is sent with time 13:30:00
                                // and a trailing Z.
                                val = raw.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                        else if (String.Equals(dateFormat, "rfc1123")) {
                            DateTime raw;
                            if (DateTime.TryParse(val, out raw)) {
                                // RFC 1123 layout with invariant culture, so weekday and month
                                // names are English and the zone is the literal GMT.
                                val = raw.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    // The key is the server-side name from ClarifyProperties, not the name the
                    // user typed.
                    propertyList.Add(DocuXML.ClarifyProperties[propName], val);
                }
            }

            // Created under the current collection with the class name as given; an empty returned
            // handle means failure.
            string surrogateCollectionHandle = DocuXML.DoMkdir(DocuXML.CurrentCollection,
                                                                propertyList,
                                                                className,
                                                                out errorMessage);

            if (String.IsNullOrEmpty(surrogateCollectionHandle)) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            {
                // prepare some Variable updates for user programming
                int handleIndex;
                // CorrectHandle normalizes the new handle and yields the int stored in DSHandle.
                this.CorrectHandle(ref surrogateCollectionHandle, out handleIndex);
                SetVariable("DSHandle", handleIndex);
                SetVariable("DSObject", surrogateCollectionHandle);
            }

            if (!node.quiet) {
                // Output comes after the variables are set, so quiet and verbose runs leave the
                // same DSHandle and DSObject.
                WriteTimestamp();
                Write("Creating collection: ");
                WriteLine(title);
                Write("Result handle: ");
                WriteLine(surrogateCollectionHandle);
            }
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
    }
}
