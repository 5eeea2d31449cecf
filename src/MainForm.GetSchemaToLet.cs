/*
 * Provides the script commands for schema listing, goto and labels, help, document history, if,
 * local directory change and listing, and let. Each command has a parser that builds a CommandNode
 * from the lexer's tokens and an evaluator that runs it. Most Parse methods read the words left on
 * the current line through lex, reject unknown options, and return either a node holding the raw
 * words in args or null with errorMessage set; a help option opens the manual section and stops
 * parsing instead. Most Eval methods first fail with -1 when isRunning is cleared, expand
 * variables through Substitute, and report through errorMessage and an int result. ParseLabel
 * records positions in the shared labels map, which EvalGoto reads back at run time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace DorsaZo
{
    public partial class MainForm
    {
        /// <summary>
        /// Prints the server's schema as "Key: value" lines. With no argument it lists every class
        /// with its properties' required flag and value limits. With a class name it lists one
        /// class with every property flag, its label, type, help and value choices. Returns 0 on
        /// success, and -1 with errorMessage on abort, no login, an unknown class or a failed
        /// schema request.
        /// </summary>
        int EvalGetSchema(CommandNode node, out string errorMessage)
        {
            // A cleared isRunning means the run was stopped, so the command does nothing and fails
            // with "User abort".
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // DocuXML holds the server session; without it no schema can be fetched.
            if (DocuXML == null)
            {
                errorMessage = "Not logged in";
                return -1;
            }


            string className = null;
            // The optional class name is matched case-insensitively: it is lowercased and looked
            // up in ClarifyClasses, and the map's value replaces the typed name, so any casing
            // becomes the stored spelling. When no map is loaded, the name passes unchecked here.
            if (node.args.Count > 0)
            {
                className = (string)node.args[0];
                string locase = className.ToLower();
                if (DocuXML.ClarifyClasses != null)
                {
                    if (!DocuXML.ClarifyClasses.ContainsKey(locase))
                    {
                        errorMessage = node.name + ": No such class: " + className;
                        return -1;
                    }
                    className = DocuXML.ClarifyClasses[locase];
                }
            }

            int httpStatus;
            // GetSchema fills errorMessage and httpStatus. Only a null document is treated as
            // failure; httpStatus is not consulted here.
            XmlDocument doc = DocuXML.GetSchema(out errorMessage, out httpStatus);
            if (doc == null)
            {
                errorMessage = node.name + ": " + errorMessage;
                return -1;
            }

            // The version line is printed first in both modes, and only when the schemata_version
            // element exists and has text.
            XmlNode verNode = doc.SelectSingleNode("//schemata_version");
            if (verNode != null)
            {
                string verText = verNode.InnerText;
                if (!string.IsNullOrEmpty(verText))
                {
                    Write("SchemaVersion: ");
                    WriteLine(verText);
                }
            }

            if (className == null)      // Show entire schema
            {
                // classCount starts at -1, so the first class is numbered Class-0, matching the
                // fixed Class-0 keys of the single-class mode.
                XmlNodeList classNodes = doc.SelectNodes("//classschema");
                int classCount = -1;
                foreach (XmlNode classNode in classNodes)
                {
                    classCount += 1;
                    string thisName = classNode.Attributes["name"].Value;
                    Write("Class-");
                    Write(classCount.ToString());
                    Write(".Name: ");
                    WriteLine(thisName);
                    Write("Class-");
                    Write(classCount.ToString());
                    Write(".Label: ");
                    // An absent or empty label still ends the Label line, so the next key starts
                    // on its own line.
                    XmlNode lblNode = classNode.SelectSingleNode("./label");
                    string label = null;
                    if (lblNode != null)
                    {
                        label = lblNode.InnerText;
                    }
                    if (!string.IsNullOrEmpty(label))
                    {
                        WriteLine(label);
                    }
                    else
                    {
                        WriteLine();
                    }

                    // Property names are collected and sorted, so output order does not follow
                    // document order. Numbering follows the sorted order from Prop-1: names size
                    // and author print as Prop-1: author and Prop-2: size.
                    XmlNodeList propNameNodes = classNode.SelectNodes("./propschema/name");
                    List<string> propNames = new List<string>(propNameNodes.Count);
                    foreach (XmlNode propNameNode in propNameNodes)
                    {
                        propNames.Add(propNameNode.InnerText);
                    }
                    propNames.Sort();
                    int propCount = 0;
                    foreach (string name in propNames)
                    {
                        propCount += 1;
                        // Each sorted name is looked up again with an XPath predicate on the name
                        // child to reach its whole propschema element; the name is placed between
                        // single quotes in the expression.
                        XmlNode propNode = classNode.SelectSingleNode("descendant::propschema[name='" + name + "']");
                        Write(thisName);
                        Write(".Prop-");
                        Write(propCount.ToString());
                        Write(": ");
                        WriteLine(name);
                        // Required is signalled by the presence of a required element, whatever
                        // its text, and the flag is printed as 1 or 0.
                        bool isRequired = propNode.SelectSingleNode("./required") != null;
                        Write(thisName);
                        Write(".");
                        Write(name);
                        if (isRequired)
                        {
                            WriteLine(".IsRequired: 1");
                        }
                        else
                        {
                            WriteLine(".IsRequired: 0");
                        }
                        // Minimum, maximum and default lines are written only for elements that
                        // exist and have text, so a property may have none of them. The default
                        // always gets the suffix -1, since only the first default element is read.
                        XmlNode valueNode = propNode.SelectSingleNode("./minimum");
                        if (valueNode != null)
                        {
                            string valueText = valueNode.InnerText;
                            if (!string.IsNullOrEmpty(valueText))
                            {
                                Write(thisName);
                                Write(".");
                                Write(name);
                                Write(".MinValue: ");
                                WriteLine(valueText);
                            }
                        }
                        valueNode = propNode.SelectSingleNode("./maximum");
                        if (valueNode != null)
                        {
                            string valueText = valueNode.InnerText;
                            if (!string.IsNullOrEmpty(valueText))
                            {
                                Write(thisName);
                                Write(".");
                                Write(name);
                                Write(".MaxValue: ");
                                WriteLine(valueText);
                            }
                        }
                        valueNode = propNode.SelectSingleNode("./default");
                        if (valueNode != null)
                        {
                            string valueText = valueNode.InnerText;
                            if (!string.IsNullOrEmpty(valueText))
                            {
                                Write(thisName);
                                Write(".");
                                Write(name);
                                Write(".DefaultValue-1: ");
                                WriteLine(valueText);
                            }
                        }
                    }
                }
            }
            else        // Requested one class, with all details
            {
                // Repeats the ClarifyClasses lookup on the already mapped name, so the result is
                // the canonical spelling used in the XPath and in every output key. A name left
                // unchecked above, with no map loaded yet, is kept as typed when the map lacks it;
                // one the schema has no class for (such as an alias of a class the server lacks)
                // is refused.
                string canonicalName = DocuXML.ClarifyClasses != null && DocuXML.ClarifyClasses.TryGetValue(className.ToLower(), out string mapped) ? mapped : className;
                // The class is found by its name attribute. A name that passed the map check but
                // has no classschema fails here, with the typed name in the message.
                XmlNode classNode = doc.SelectSingleNode("//classschema[@name='" + canonicalName + "']");
                if (classNode == null)
                {
                    errorMessage = node.name + ": No such class: " + className;
                    return -1;
                }
                // Single-class output always uses index 0 and the canonical name, so keys take the
                // forms Name.Prop-1 and Name.prop.Flag.
                Write("Class-0.Name: ");
                WriteLine(canonicalName);
                Write("Class-0.Label: ");
                XmlNode lblNode = classNode.SelectSingleNode("./label");
                string label = null;
                if (lblNode != null)
                {
                    label = lblNode.InnerText;
                }
                if (!string.IsNullOrEmpty(label))
                {
                    WriteLine(label);
                }
                else
                {
                    WriteLine();
                }

                XmlNodeList propNodes = classNode.SelectNodes("./propschema/name");
                List<string> propNames = new List<string>(propNodes.Count);
                foreach (XmlNode propNode in propNodes)
                {
                    propNames.Add(propNode.InnerText);
                }
                propNames.Sort();
                int propCount = 0;
                foreach (string name in propNames)
                {
                    propCount += 1;
                    XmlNode propNode = classNode.SelectSingleNode("descendant::propschema[name='" + name + "']");
                    Write(canonicalName);
                    Write(".Prop-");
                    Write(propCount.ToString());
                    Write(": ");
                    WriteLine(name);

                    // Joins class and property names with a trailing dot: class Doc and property
                    // size give "Doc.size.", and each key such as Label or IsRequired is appended
                    // to that.
                    string prefix = canonicalName + "." + name + ".";

                    Write(prefix);
                    Write("Label: ");
                    // Label, type and help always get a line, left empty when the element is
                    // missing or blank, so each property has the same set of keys.
                    string s = propNode.SelectSingleNode("./label")?.InnerText;
                    if (string.IsNullOrEmpty(s))
                    {
                        s = string.Empty;
                    }
                    WriteLine(s);

                    Write(prefix);
                    Write("Type: ");
                    s = propNode.SelectSingleNode("./type")?.InnerText;
                    if (string.IsNullOrEmpty(s))
                    {
                        s = string.Empty;
                    }
                    WriteLine(s);

                    Write(prefix);
                    Write("Help: ");
                    s = propNode.SelectSingleNode("./help")?.InnerText;
                    if (string.IsNullOrEmpty(s))
                    {
                        s = string.Empty;
                    }
                    WriteLine(s);

                    // Each of these flags comes from the presence of its element alone and is
                    // printed as 1 or 0.
                    Write(prefix);
                    if (propNode.SelectSingleNode("./system") != null)
                    {
                        WriteLine("IsSystem: 1");
                    }
                    else
                    {
                        WriteLine("IsSystem: 0");
                    }

                    Write(prefix);
                    if (propNode.SelectSingleNode("./required") != null)
                    {
                        WriteLine("IsRequired: 1");
                    }
                    else
                    {
                        WriteLine("IsRequired: 0");
                    }

                    Write(prefix);
                    if (propNode.SelectSingleNode("./read_only") != null)
                    {
                        WriteLine("IsReadOnly: 1");
                    }
                    else
                    {
                        WriteLine("IsReadOnly: 0");
                    }

                    Write(prefix);
                    if (propNode.SelectSingleNode("./searchable") != null)
                    {
                        WriteLine("IsSearchable: 1");
                    }
                    else
                    {
                        WriteLine("IsSearchable: 0");
                    }

                    Write(prefix);
                    if (propNode.SelectSingleNode("./visible") != null)
                    {
                        WriteLine("IsVisible: 1");
                    }
                    else
                    {
                        WriteLine("IsVisible: 0");
                    }

                    // This flag is inverted: a sort_by_label element prints UseMenuItemOrder: 0,
                    // and its absence prints 1.
                    Write(prefix);
                    if (propNode.SelectSingleNode("./sort_by_label") != null)
                    {
                        WriteLine("UseMenuItemOrder: 0");
                    }
                    else
                    {
                        WriteLine("UseMenuItemOrder: 1");
                    }

                    Write(prefix);
                    if (propNode.SelectSingleNode("./multivalued") != null)
                    {
                        WriteLine("IsMultivalued: 1");
                    }
                    else
                    {
                        WriteLine("IsMultivalued: 0");
                    }

                    // As in the full listing, limits and default print only when present with
                    // text.
                    XmlNode valueNode = propNode.SelectSingleNode("./minimum");
                    if (valueNode != null)
                    {
                        string valueText = valueNode.InnerText;
                        if (!string.IsNullOrEmpty(valueText))
                        {
                            Write(prefix);
                            Write("MinValue: ");
                            WriteLine(valueText);
                        }
                    }
                    valueNode = propNode.SelectSingleNode("./maximum");
                    if (valueNode != null)
                    {
                        string valueText = valueNode.InnerText;
                        if (!string.IsNullOrEmpty(valueText))
                        {
                            Write(prefix);
                            Write("MaxValue: ");
                            WriteLine(valueText);
                        }
                    }
                    valueNode = propNode.SelectSingleNode("./default");
                    if (valueNode != null)
                    {
                        string valueText = valueNode.InnerText;
                        if (!string.IsNullOrEmpty(valueText))
                        {
                            Write(prefix);
                            Write("DefaultValue-1: ");
                            WriteLine(valueText);
                        }
                    }


                    // Each item under items becomes ValueChoice-N, numbered from 1 in document
                    // order and written as id:text. An item without an id attribute gives ":text".
                    // Example: an item with id 3 and text High prints ValueChoice-1: 3:High.
                    XmlNode items = propNode.SelectSingleNode("./items");
                    if (items != null)
                    {
                        XmlNodeList itemNodes = items.SelectNodes("./item");
                        int itemCount = 0;
                        foreach (XmlNode itemNode in itemNodes)
                        {
                            Write(prefix);
                            Write("ValueChoice-");
                            itemCount += 1;
                            Write(itemCount.ToString());
                            Write(": ");
                            if (itemNode.Attributes["id"] != null)
                            {
                                Write(itemNode.Attributes["id"].Value);
                            }
                            Write(":");
                            WriteLine(itemNode.InnerText);
                        }
                    }
                }
            }
            // Reached after either branch has written all its lines.
            return 0;
        }

        /// <summary>
        /// Parses "goto label". It reads the words left on the line, handling -quiet, help options
        /// and a trailing # comment, and keeps exactly one label word in args. Returns null with
        /// errorMessage for an unknown option, a second word or no label.
        /// </summary>
        CommandNode ParseGoto(out string errorMessage)
        {
            //  <Goto> ::= goto <label> 
            CommandNode node =
                new CommandNode(TokenType._Goto,
                    EvalGoto, lex.TokenContents, lex.LineNumber);

            string s = lex.NextWordOnLine();
            while (!string.IsNullOrEmpty(s))
            {
                // A word starting with # begins a comment; RestOfLine consumes the remainder of
                // the line and the loop ends.
                if (s.StartsWith("#"))
                {
                    lex.RestOfLine();
                    s = null;
                    break;
                }
                else if (string.Equals("-quiet", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", s, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", s, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "-?"))
                {
                    // A help option opens the manual at this command's section and ends parsing
                    // with a message instead of building a node.
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (s.StartsWith("-"))
                {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + s;
                    return null;
                }
                else if (node.args.Count < 1)
                {
                    node.args.Add(s);
                }
                else
                {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                s = lex.NextWordOnLine();
            }

            // Whether the label exists is checked only in EvalGoto, so a goto placed before its
            // label parses without error.
            if (node.args.Count == 0)
            {
                errorMessage = "Syntax error: " + node.name + ": missing label";
                return null;
            }
            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Returns the value ParseLabel stored for the label, the count of commands parsed before
        /// that label, rather than 0. Returns -1 on abort or an unknown label.
        /// </summary>
        int EvalGoto(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            //  <Goto> ::= goto <label> 
            string label = Substitute(node.args[0]).ToString().ToLower();
            // The label word is substituted, so it may come from a variable. It is then lowercased
            // to match the lowercased keys ParseLabel stores: goto END and a label :end meet under
            // the key end.
            if (!labels.ContainsKey(label))
            {
                // The message gives the goto's own line number, saved in the node at parse time.
                errorMessage = node.name + ": Semantic error: Unknown label at line " + node.lineNumber.ToString();
                return -1;
            }
            int subsequentIndex = labels[label];
            errorMessage = null;
            return subsequentIndex;
        }

        /// <summary>
        /// Handles a label line at parse time. The token text is lowercased, stripped of a leading
        /// "@:" or ":", and entered in labels with its target position. A duplicate name fails, as
        /// does any token after the label other than a comment.
        /// </summary>
        CommandNode ParseLabel(out string errorMessage)
        {
            CommandNode node =
                new CommandNode(TokenType.Label,
                    EvalLabel, lex.TokenContents, lex.LineNumber);

            string label = lex.TokenContents.ToLower();
            // Both prefix forms reduce to the same name: "@:Loop" and ":loop" both give loop.
            if (label.StartsWith("@:"))
            {
                label = label.Substring(2);
            }
            else if (label.StartsWith(":"))
            {
                label = label.Substring(1);
            }
            // Names are compared after lowercasing, so duplicates are caught case-insensitively
            // and :Start clashes with :START.
            if (labels.ContainsKey(label))
            {
                errorMessage = "Semantic error: Duplicate Goto label at line " + lex.LineNumber.ToString();
                return null;
            }

            // The target is commands.Count at the moment the label is parsed; EvalGoto returns it
            // unchanged.
            labels.Add(label, commands.Count);
            node.args.Add(label);

            // A token read by NextOnLine means something follows the label on the line, and only a
            // comment is allowed there.
            if (lex.NextOnLine() && (lex.Token != TokenType.Comment))
            {
                errorMessage = "Syntax error: Goto labels take no arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Labels act entirely at parse time, so running one does nothing and returns 0, even after
        /// an abort.
        /// </summary>
        int EvalLabel(CommandNode node, out string errorMessage)
        {
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Handles "help [topic]" entirely at parse time. A word opens the manual at that topic, no
        /// word opens it without a section, and a help option opens this command's section. Each of
        /// these paths returns null with the "Parsing stopped" message, so parsing ends.
        /// </summary>
        CommandNode ParseHelp(out string errorMessage)
        {
            CommandNode node =
                new CommandNode(TokenType._Help,
                    EvalHelp, lex.TokenContents, lex.LineNumber);

            string s = lex.NextWordOnLine();
            while (!string.IsNullOrEmpty(s))
            {
                if (s.StartsWith("#"))
                {
                    lex.RestOfLine();
                    s = null;
                    break;
                }
                else if (string.Equals("-quiet", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", s, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", s, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (s.StartsWith("-"))
                {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + s;
                    return null;
                }
                else if (node.args.Count == 0)
                {
                    // The first plain word is taken as the topic and opened at once; it is not
                    // stored in args.
                    DorsaZo.OpenManualSection(s);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                s = lex.NextWordOnLine();
            }

            // args stays empty on every path through the loop, so reaching here means no topic was
            // given.
            if (node.args.Count == 0)
            {
                DorsaZo.OpenManualSection(null);
                errorMessage = "Parsing stopped by 'help' request";
                return null;
            }
            else
            {
                errorMessage = null;
                return node;
            }
        }

        /// <summary>
        /// Only reports an abort; the manual itself is opened during parsing.
        /// </summary>
        int EvalHelp(CommandNode node, out string errorMessage)
        {            
           if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }
            errorMessage = null;
            return 0;
        }

        //  History command
        CommandNode ParseHistory(out string errorMessage)
        {
            //  <History>      ::= history [<handle>]
            CommandNode node =
                new CommandNode(TokenType._History,
                    EvalHistory, lex.TokenContents, lex.LineNumber);

            // Accepts one or two plain words after history. The first is the handle EvalHistory
            // uses, and a third word fails as excess arguments.
            string s = lex.NextWordOnLine();
            while (!string.IsNullOrEmpty(s))
            {
                if (s.StartsWith("#"))
                {
                    lex.RestOfLine();
                    s = null;
                    break;
                }
                else if (string.Equals("-quiet", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", s, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", s, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (s.StartsWith("-"))
                {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + s;
                    return null;
                }
                else if (node.args.Count < 2)
                {
                    node.args.Add(s);
                }
                else
                {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                s = lex.NextWordOnLine();
            }

            // The handle is required, so a bare history fails at parse time.
            if (node.args.Count == 0)
            {
                errorMessage = "Syntax error: " + node.name + ": handle argument missing";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Lists the versions of a document. The handle is substituted, normalized by CorrectHandle
        /// and checked to belong to a class in ClassDocument, then DoPropFind fetches displayname
        /// and versions. Unless -quiet is set, each version prints its identifier, local creation
        /// time, comment, creator, filename, MIME type and size. Success sets DSHandle and DSObject
        /// and clears the registry entry.
        /// </summary>
        int EvalHistory(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            if (DocuXML == null)
            {
                errorMessage = "Not logged in";
                return -1;
            }

            //  <History>      ::= history [<handle>]
            string dsHandle = Substitute(node.args[0]).ToString();
            // The handle as typed, after substitution, is kept for the heading, because
            // CorrectHandle may rewrite dsHandle through its ref parameter.
            string dsReference = dsHandle;
            string dsClassName;
            int dsClassId;
            // CorrectHandle returns null on success and an error text otherwise. It also yields
            // the class name and id used below.
            errorMessage = CorrectHandle(ref dsHandle, out dsClassName, out dsClassId);
            if (errorMessage != null)
            {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            // History is refused for any class not listed in ClassDocument, and the registry error
            // is set.
            if (!DocuXML.ClassDocument.Contains(dsClassName))
            {
                errorMessage = node.name + ": Cannot show history on a non-Document class \""
                            + dsClassName + "\"";
                SetRegistryForError(node.name);
                return -1;
            }

            // Only these two properties are requested; the set compares names ignoring case.
            HashSet<string> propList = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "displayname", "versions" };
            XmlDocument doc = DocuXML.DoPropFind(dsHandle, propList, "1", out errorMessage);
            if (doc == null)
            {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            try
            {
                // Only response elements with a propstat status of exactly "HTTP/1.1 200 OK" are
                // read; the rest are skipped without an error.
                XmlNodeList nodes = doc.SelectNodes("descendant::response[propstat/status='HTTP/1.1 200 OK']");
                if (!node.quiet)
                {
                    Write("History of ");
                    WriteLine(dsReference);
                    WriteLine();
                }
                foreach (XmlNode response in nodes)
                {
                    // Each child element of versions is treated as one version, whatever its
                    // element name.
                    XmlNodeList versionNodes = response.SelectNodes("./propstat/prop/versions/*");
                    foreach (XmlNode vnode in versionNodes)
                    {
                        XmlNode videntifierNode = vnode.SelectSingleNode("./videntifier");
                        XmlNode dateNode = vnode.SelectSingleNode("./date");
                        XmlNode commentNode = vnode.SelectSingleNode("./comment");
                        XmlNode cbyNode = vnode.SelectSingleNode("./modified_by/dsref/displayname");
                        XmlNode filenameNode = vnode.SelectSingleNode("./document");
                        XmlNode typeNode = vnode.SelectSingleNode("./getcontenttype");
                        XmlNode lenNode = vnode.SelectSingleNode("./getcontentlength");
                        // With -quiet the versions are still walked but nothing is written, so
                        // dates and sizes are not parsed either.
                        if (!node.quiet)
                        {
                            Write("Version-");
                            if (videntifierNode != null)
                            {
                                Write(videntifierNode.InnerText);
                            }
                            if (dateNode != null)
                            {
                                // The date must match the exact pattern of year-month-day, a
                                // literal T, the time and a literal Z. Any other form throws
                                // FormatException, which the catch below turns into errorMessage.
                                // The value is marked UTC first, so ToLocalTime shifts it by the
                                // local offset.
                                DateTime dt = DateTime.ParseExact(dateNode.InnerText, "yyyy-MM-dd'T'HH:mm:ss'Z'", new CultureInfo("en-US"));
                                dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                                Write(" (created ");
                                DateTime localTime = dt.ToLocalTime();
                                // Printed as month/day/year with a 24-hour clock.
                                Write(localTime.ToString("MM/dd/yyyy HH:mm:ss"));
                                Write(")");
                            }
                            WriteLine();
                            if (commentNode != null)
                            {
                                Write(" Comment: ");
                                WriteLine(commentNode.InnerText);
                            }
                            if (cbyNode != null)
                            {
                                Write(" Created by: ");
                                WriteLine(cbyNode.InnerText);
                            }
                            if (filenameNode != null)
                            {
                                Write(" Filename: ");
                                WriteLine(filenameNode.InnerText);
                            }
                            if (typeNode != null)
                            {
                                Write(" MIME type: ");
                                WriteLine(typeNode.InnerText);
                            }
                            if (lenNode != null)
                            {
                                Write(" Size: ");
                                long length = 0;
                                // long.Parse throws on non-numeric text, which ends in the catch;
                                // FormatSize renders the number.
                                length = long.Parse(lenNode.InnerText);
                                WriteLine(FormatSize(length));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // errorMessage still holds whatever DoPropFind left in it. The exception text is
                // appended to it, or to the command name when it is empty. This path returns -1
                // without calling SetRegistryForError.
                if (string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = node.name + ": " + ex.Message;
                }
                else
                {
                    errorMessage = errorMessage + ", " + ex.Message;
                }
                return -1;
            }

            // DSHandle receives the class id and DSObject the corrected handle, both as script
            // variables.
            SetVariable("DSHandle", dsClassId);
            SetVariable("DSObject", dsHandle);
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Collects the condition tokens up to Then, rewriting contains and its negation into
        /// DataTable LIKE syntax as they are read. Example: x contains abc becomes the args "x"
        /// with its quotes, LIKE, and "*abc*" with its quotes. Sets PendingIf to the node before
        /// returning it.
        /// </summary>
        CommandNode ParseIf(out string errorMessage)
        {
            //  <If>      ::= if ( <unary comparison> { and | or | not | xor <unary comparison> )
            CommandNode node = 
                new CommandNode(TokenType._If, EvalIf, lex.TokenContents, lex.LineNumber);
            // like is true only for the single token after a contains operator; that token gets
            // wrapped in * wildcards.
            bool like = false;
            // The loop stops at a comment or the end of the line, and earlier at a Then.
            while (lex.NextOnLine() && (lex.Token != TokenType.Comment))
            {
                if (lex.Token == TokenType._Then)
                {
                    break;
                }
                else if (lex.Token == TokenType.Contains || lex.Token == TokenType.NotContains)
                {
                    // contains needs a left operand already collected. That operand is dequoted
                    // and requoted with double quotes, so it is compared as a string even when it
                    // is a bare word or a variable.
                    if (node.args.Count == 0)
                    {
                        errorMessage = "Syntax error: " + node.name + ": missing value before " + lex.TokenContents;
                        return null;
                    }
                    like = true;
                    string operand = Dequote(node.args[node.args.Count - 1].ToString());
                    node.args[node.args.Count - 1] = "\"" + operand + "\"";
                    if (lex.Token == TokenType.NotContains)
                    {
                        // NOT goes before LIKE, giving "x" NOT LIKE "*abc*".
                        node.args.Add("NOT");
                    }
                    node.args.Add("LIKE");
                }
                else if (like)
                {
                    string content = Dequote(lex.TokenContents);
                    node.args.Add("\"*" + content + "*\"");
                    like = false;
                }
                else
                {
                    node.args.Add(lex.TokenContents);
                    // The first two tokens being - followed by help, h or ? are taken as a help
                    // request.
                    if ((node.args.Count == 2) && node.args[0].ToString().Equals("-"))
                    {
                        string op = node.args[1].ToString();
                        if ((op.Equals("help", StringComparison.OrdinalIgnoreCase)
                            || op.Equals("h", StringComparison.OrdinalIgnoreCase)) || string.Equals(op, "?"))
                        {
                            DorsaZo.OpenManualSection(node.name);
                            errorMessage = "Parsing stopped by 'help' request";
                            return null;
                        }
                    }
                }
            }
            // When the loop ended without reaching Then, the next token read with lex.Next must be
            // Then. Otherwise the if fails with "missing Then".
            if (!string.Equals("then", lex.TokenContents, StringComparison.OrdinalIgnoreCase))
            {
                if (!lex.Next())
                {
                    errorMessage = "Syntax error: " + node.name + ": missing Then";
                    return null;
                }
                if (lex.Token != TokenType._Then)
                {
                    errorMessage = "Syntax error: " + node.name + ": missing Then";
                    return null;
                }
            }
            // PendingIf records this node as the open if.
            PendingIf = node;
            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Evaluates the condition and returns 0 when it is true and 1 when it is false. Returns -1
        /// on abort, on an empty expression, or on a result that is not a boolean.
        /// </summary>
        int EvalIf(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // <If>      ::= if ( <unary comparison> { and | or | not | xor <unary comparison> )
            int i;
            // The tokens are rejoined with single spaces, which keeps operators and operands apart
            // for the expression parser.
            string content = string.Empty;
            for (i = 0; i < node.args.Count; i++)
            {
                if (content.Length > 0)
                {
                    content = content + " ";
                }
                content = content + node.args[i].ToString();
            }
            string substituted;
            // Substitution repeats until a pass changes nothing, so a variable whose value holds
            // another reference is fully expanded. It also ends after a pass that leaves no
            // reference to a variable other than those met before, as a value that refers to itself
            // leaves, which every further pass would put in again.
            List<string> met = SubstitutableReferences(content);
            while (content.Length > 0)
            {
                substituted = Substitute(content).ToString();
                if (content.Equals(substituted))
                {
                    break;
                }
                content = substituted;
                List<string> references = SubstitutableReferences(content);
                if (references.All(met.Contains))
                {
                    break;
                }
                met.AddRange(references);
            }

            // An expression whose variables all expanded to nothing cannot be evaluated.
            if (string.IsNullOrEmpty(content))
            {
                errorMessage = "Expression evaluates to empty string";
                return -1;
            }
            // DataTable expressions use <> for inequality, single quotes around strings, and ''
            // for a quote inside one. Quotes already in the text are doubled before double quotes
            // become the delimiters; in the other order the new delimiters would be doubled too.
            // Example: "it's" = x becomes 'it''s' = x.
            content = content.Replace("!=", "<>");
            content = content.Replace("'", "''");
            content = content.Replace("\"", "'");
            
            DataTable dataTable = new DataTable();
            object criteriaResult = null;
            try
            {
                // Compute with an empty filter evaluates the expression once against the empty
                // table. A syntax or type error is printed and leaves criteriaResult null, which
                // fails below as not true or false.
                criteriaResult = dataTable.Compute(content, "");
            }
            catch (Exception ex)
            {
                WriteLine(ex.Message);
            }
            
            // Only a bool counts: a valid expression such as 1+1 that gives a number also fails.
            if (criteriaResult is bool)
            {
                bool value = (bool)criteriaResult;
                if (value)
                {
                    errorMessage = null;
                    return 0;
                }
                else
                {
                    errorMessage = null;
                    return 1;
                }
            }
            else
            {
                errorMessage = "Conditional expression did not evaluate to true or false";
                return -1;
            }
        }

        /// <summary>
        /// Takes the whole rest of the line as one directory argument, so a path with spaces needs
        /// no quoting, after removing a trailing comment and surrounding quotes. An empty line
        /// gives a node with no args, which EvalLCD reports. A help option opens the manual.
        /// </summary>
        CommandNode ParseLCD(out string errorMessage)
        {
            //  <LCD>          ::= lcd <directory>
            CommandNode node = new CommandNode(TokenType._LCD, EvalLCD, lex.TokenContents, lex.LineNumber);

            string s = lex.RestOfLine().Trim();
            if (!string.IsNullOrEmpty(s))
            {
                // Only the last # is considered, and it starts a comment only when the quotes
                // before it are balanced. Single quotes count only outside double quotes, and the
                // reverse. Example: lcd "C:\a#b" keeps the # since one double quote precedes it,
                // while lcd C:\tmp # note becomes C:\tmp.
                int endComment = s.LastIndexOf('#');
                if (endComment > -1)
                {
                    int q = 0;
                    int dq = 0;
                    for (int i = 0; i < endComment; i++)
                    {
                        char c = s[i];
                        if (c == '\'')
                        {
                            if ((dq % 2) == 0)
                            {
                                q += 1;
                            }
                        }
                        else if (c == '"')
                        {
                            if ((q % 2) == 0)
                            {
                                dq += 1;
                            }
                        }
                    }
                    if (((dq % 2) == 0) && ((q % 2) == 0))
                    {
                        s = s.Substring(0, endComment).Trim();
                    }
                }
                if (string.IsNullOrEmpty(s))
                {
                    errorMessage = "Syntax error: " + node.name + ": missing directory value";
                    return null;
                }
                // Options are recognized only after dequoting, so a quoted -h is also a help
                // request.
                s = Dequote(s);
                if (string.IsNullOrEmpty(s))
                {
                    errorMessage = "Syntax error: " + node.name + ": argument is null";
                    return null;
                }
                else
                if (string.Equals("-help", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", s, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (s.StartsWith("-"))
                {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + s;
                    return null;
                }
                else
                {
                    // Exactly one argument is stored, possibly containing spaces.
                    node.args.Add(s);
                }
            }
            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Changes the process's working directory and shows it in ToolStripDirectory. It returns 1
        /// for a missing directory and 2 when the change fails, both with errorMessage, and does
        /// not touch the registry.
        /// </summary>
        int EvalLCD(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // <LCD>          ::= lcd <directory>
            string dir = node.args.Count > 0 ? Substitute(node.args[0]).ToString() : null;
            if (string.IsNullOrWhiteSpace(dir))
            {
                errorMessage = "Syntax error: " + node.name + ": missing directory value";
                return 1;
            }
            try
            {
                // GetFullPath resolves a relative value against the current directory, so .. moves
                // up one level. SetCurrentDirectory throws for a directory that does not exist,
                // and the catch below reports it.
                dir = Path.GetFullPath(dir);
                Directory.SetCurrentDirectory(dir);
            }
            catch (Exception ex)
            {
                errorMessage = node.name + ": Cannot change directory to that place: " + ex.Message;
                return 2;
            }
            // The label shows the directory as the system now reports it.
            ToolStripDirectory.Text = Directory.GetCurrentDirectory();
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Parses ldir with an optional path or wildcard pattern. All words are read first, and
        /// more than one plain word fails afterwards as excess arguments.
        /// </summary>
        CommandNode ParseLDir(out string errorMessage)
        {
            //  <LDir>         ::= ldir [path]
            CommandNode node =
                new CommandNode(TokenType._LDir,
                    EvalLDir, lex.TokenContents, lex.LineNumber);
            string s = lex.NextWordOnLine();
            while (!string.IsNullOrEmpty(s))
            {
                if (s.StartsWith("#"))
                {
                    lex.RestOfLine();
                    s = null;
                    break;
                }
                else if (string.Equals("-quiet", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", s, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", s, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", s, StringComparison.OrdinalIgnoreCase) || string.Equals(s, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (s.StartsWith("-"))
                {
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + s;
                    return null;
                }
                else
                {
                    node.args.Add(s);
                }
                s = lex.NextWordOnLine();
            }
            
            if (node.args.Count > 1)
            {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Lists a local directory: each visible entry with its write time, a &lt;DIR&gt; marker or
        /// a size, and its name, followed by totals of files, bytes and directories.
        /// </summary>
        int EvalLDir(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // <LDir>         ::= ldir [path]
            string path = node.args.Count > 0 ? Substitute(node.args[0]).ToString() : null;
            string dir;

            // No path lists the current directory without a filter.
            if (string.IsNullOrEmpty(path))
            {
                dir = Directory.GetCurrentDirectory();
            }
            else
            {
                // For a rooted path, only the last backslash segment is tested for wildcards.
                // C:\docs\*.txt lists C:\docs filtered by *.txt, while C:\docs lists all of
                // C:\docs.
                if (Path.IsPathRooted(path))
                {
                    string[] parts = path.Split('\\');
                    string last = parts[parts.Length - 1];
                    if ((last.Contains("*")) || (last.Contains("?")))
                    {
                        path = last;
                        dir = string.Join("\\", parts.Take(parts.Length - 1).ToArray());
                    }
                    else
                    {
                        dir = path;
                        path = null;
                    }
                }
                else
                {
                    // A relative path is always split into a directory and a final name, and the
                    // name is used as a filter. sub\*.txt lists sub filtered by *.txt, while a
                    // plain sub lists the entries of the current directory named sub.
                    string filepath = Path.Combine(Directory.GetCurrentDirectory(), path);
                    dir = Path.GetDirectoryName(filepath);
                    path = Path.GetFileName(filepath);
                }
            }

            DirectoryInfo di;
            IEnumerable<FileSystemInfo> fsItems;
            // Errors raised while opening the directory here are reported with the registry error
            // set.
            try
            {
                di = new DirectoryInfo(dir);
                if (string.IsNullOrEmpty(path))
                {
                    fsItems = di.EnumerateFileSystemInfos();
                }
                else
                {
                    fsItems = di.EnumerateFileSystemInfos(path);
                }
            }
            catch (Exception ex)
            {
                errorMessage = node.name + " : " + ex.Message;
                SetRegistryForError(node.name);
                return -1;
            }

            Write("Directory of ");
            WriteLine(dir);
            WriteLine();

            int dirCount = 0;
            int fileCount = 0;
            long bytes = 0;
            foreach(FileSystemInfo fsItem in fsItems)
            {
                // Hidden and system entries are left out of both the listing and the totals.
                if ((fsItem.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                {
                    // The write time is shown in 12-hour form with AM or PM.
                    Write(fsItem.LastWriteTime.ToString("MM/dd/yyyy  hh:mm tt "));
                    if ((fsItem.Attributes & FileAttributes.Directory) != 0)
                    {
                        dirCount += 1;
                        Write("   <DIR>          ");
                    }
                    else if ((fsItem.Attributes & (FileAttributes.ReadOnly | FileAttributes.Archive | FileAttributes.Normal | FileAttributes.Temporary | FileAttributes.Compressed | FileAttributes.Encrypted)) != 0)
                    {
                        // Files are counted and sized only when they carry one of the attributes
                        // tested above. An entry with none of them is still listed by name, with
                        // no size column and no count. The cast holds because the entry is not a
                        // directory.
                        fileCount += 1;
                        long length = ((FileInfo)fsItem).Length;
                        bytes = bytes + length;
                        // Sizes are right-aligned in 17 characters with the current culture's
                        // group separators; 1234567 prints as 1,234,567 padded on the left.
                        Write(string.Format("{0,17:N0} ", length));
                    }
                    WriteLine(fsItem.Name);
                }
            }

            // With no directory and no counted file, including a filter that matched nothing, only
            // File Not Found is shown.
            if ((dirCount > 0) || (fileCount > 0))
            {
                WriteLine(string.Format("{0,16:N0} File(s) {1,14:N0} bytes", fileCount, bytes));
                WriteLine(string.Format("{0,16:N0} Dir(s)", dirCount));
            }
            else
            {
                WriteLine("File Not Found");
            }

            WriteLine();
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Parses let name = value. It takes one token for the name, then an Equals token, then
        /// every token up to a comment or line end, each dequoted, as value parts. A missing name,
        /// operator or value fails.
        /// </summary>
        CommandNode ParseLet(out string errorMessage)
        {
            //  <Let>          ::= let <reference> <operator> <value> 
            CommandNode node =
                new CommandNode(TokenType._Let,
                    EvalLet, lex.TokenContents, lex.LineNumber);

            if (!lex.NextOnLine())
            {
                errorMessage = "Syntax error: " + node.name + ": missing variable name";
                return null;
            }

            // args[0] is the variable name, still unsubstituted.
            node.args.Add(lex.TokenContents);

            if (!lex.NextOnLine())
            {
                errorMessage = "Syntax error: " + node.name + ": missing assignment operator";
                return null;
            }
            // Only the Equals token is accepted as the operator.
            if (lex.Token != TokenType.Equals)
            {
                errorMessage = "Syntax error: " + node.name + ": invalid operator";
                return null;
            }

            // Quotes are removed here, so EvalLet sees only the bare texts.
            while (lex.NextOnLine() && (lex.Token != TokenType.Comment))
            {
                node.args.Add(Dequote(lex.TokenContents));
            }

            if (node.args.Count < 2)
            {
                errorMessage = "Syntax error: " + node.name + ": missing value";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Assigns the variable named by args[0] after substitution, so the name itself may come
        /// from a variable. The value parts are joined and expanded. The result is stored as a
        /// computed number when the text is plain arithmetic, and as a string otherwise.
        /// </summary>
        int EvalLet(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // let <quoted-name> <equal> <expr>
            string variable = Substitute(node.args[0]).ToString();
            string content = string.Empty;
            for (int i = 1; i < node.args.Count; i++)
            {
                // The parts are joined with no space: parts a and b give ab.
                content = content + node.args[i].ToString();
            }
            string substituted;
            // As in EvalIf: repeated until a pass changes nothing or leaves no reference to a
            // variable other than those met before.
            List<string> met = SubstitutableReferences(content);
            while (content.Length > 0)
            {
                substituted = Substitute(content).ToString();
                if (content.Equals(substituted))
                {
                    break;
                }
                content = substituted;
                List<string> references = SubstitutableReferences(content);
                if (references.All(met.Contains))
                {
                    break;
                }
                met.AddRange(references);
            }
            // Only digits, signs, *, / and dots qualify, so text with spaces or parentheses is
            // kept as a string. Example: 2+3*4 is computed to 14, while 2 + 3 stays as typed.
            if (Regex.IsMatch(content, "^[-0-9+*/.]+$")) {
                DataTable dataTable = new DataTable();
                object calc = content;
                try
                {
                    // If Compute throws, as on a lone - or on 1.2.3, calc keeps the text and it is
                    // stored as a string.
                    calc = dataTable.Compute(content, "");
                }
                catch(Exception)
                {
                }
                // calc is either the object from Compute, whose numeric type depends on the
                // expression, or the original string.
                SetVariable(variable, calc);
            } else
            {
                SetVariable(variable, content);
            }
            errorMessage = null;
            return 0;
        }
    }
}
