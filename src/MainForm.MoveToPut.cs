/*
 * Parses and runs script commands for moving items, adding a file version, opening items,
 * switching the Progress and Prompt flags, and reading the Put command line. Each Parse method
 * reads the rest of the current line from lex into a CommandNode that holds flags, plain arguments
 * and the Eval delegate to run later. On a syntax error or a help request it returns null with
 * errorMessage set. Each Eval method first checks isRunning and the DocuXML session, substitutes
 * variables in the stored arguments and normalizes handles with CorrectHandle. It then calls the
 * DocuXML server operation and records results in script variables and the registry status. Open
 * goes further: it resolves a handle or title through PROPFIND, then shows a collection in the
 * browser or downloads a document to the temp folder and launches the program the Windows registry
 * associates with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace DorsaZo {
    public partial class MainForm : Form {
        /*
         *      Private commands
         */

        //
        //	- Move		move a file or directory
        //
        private CommandNode ParseMove(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._Move, EvalMove, lex.TokenContents, lex.LineNumber);
            // Words are read one at a time until an empty word ends the line, so options and the
            // two handles may come in any order: "-q a b" and "a -q b" give the same node.
            string word = lex.NextWordOnLine();
            while(!string.IsNullOrEmpty(word)) {
                // A word starting with # ends the command; the lexer skips the rest of the line so
                // the comment text is never read as an argument.
                if(word.StartsWith("#")) {
                    //
                    //	The word is a comment
                    //
                    lex.RestOfLine();
                    word = null;
                    break;
                }
                if(string.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Quiet flag present
                    //
                    node.quiet = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                // -help and -h match in any case, but -? must match exactly; a help request opens
                // the manual at this command's section and returns a null node, so the command is
                // not run.
                if(string.Equals("-help", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(word, "-?")) {
                    //
                    //	Open the help file to the Move command section
                    //
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                // This test comes after the known options, so any other dash word is refused; a
                // handle that itself begins with a dash cannot be passed here.
                if(word.StartsWith("-")) {
                    //
                    //	Unknown option
                    //
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
                    return null;
                }

                //
                //	The word should be a non-option word
                //
                if(node.args.Count > 1) {
                    //
                    //	Only two direct arguments are expected
                    //
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                // The count test runs before the add, so the first two plain words become the
                // source and destination and a third word fails as excess.
                node.args.Add(word);
                word = lex.NextWordOnLine();
            }
            // Both handles are required, and the two checks give separate messages so the script
            // author can tell which one is missing.
            if(node.args.Count == 0) {
                errorMessage = "Syntax error: " + node.name + ": missing object-to-move handle and destination handle";
                return null;
            }
            if(node.args.Count == 1) {
                errorMessage = "Syntax error: " + node.name + ": missing destination handle";
                return null;
            }
            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Runs a parsed Move: both arguments are variable-substituted and corrected into handles,
        /// the server move is done through DocuXML.DoMove, and the corrected destination is stored
        /// in DSHandle and DSObject for later commands. Returns 0 on success and -1 with
        /// errorMessage set on any failure.
        /// </summary>
        private int EvalMove(CommandNode node, out string errorMessage) {
            // When isRunning is false the command is treated as a user abort; each Eval method
            // checks this first so nothing reaches the server.
            if(!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            if(DocuXML == null) {
                errorMessage = "Not logged in";
                return -1;
            }
            // A move needs a current collection set by CD, even when both handles are given in
            // full.
            if(string.IsNullOrEmpty(DocuXML.CurrentCollection)) {
                errorMessage = "No current directory; please 'CD' first";
                return -1;
            }
            string moveResult;
            // Variables in the stored argument text are expanded only now, at run time, not when
            // the line was parsed.
            string source = Substitute(node.args[0]).ToString();
            string target = Substitute(node.args[1]).ToString();
            //
            errorMessage = CorrectHandle(ref source);
            if(!string.IsNullOrEmpty(errorMessage)) {
                errorMessage = node.name + ": " + errorMessage;
                return -1;
            }
            errorMessage = CorrectHandle(ref target);
            if(!string.IsNullOrEmpty(errorMessage)) {
                errorMessage = node.name + ": " + errorMessage;
                return -1;
            }
            // Progress text is written only without -quiet; the move itself is the same either
            // way.
            if(!node.quiet) {
                WriteTimestamp();
                Write("Moving item: ");
                Write(source);
                Write(" to ");
                WriteLine(target);
            }
            // DoMove signals failure with a null or empty result and fills errorMessage; only this
            // failure path calls SetRegistryForError, the earlier checks return without it.
            moveResult = DocuXML.DoMove(source, target, out errorMessage);
            if(string.IsNullOrEmpty(moveResult)) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            int idxResult;
            // CorrectHandle is called again for its numeric index output; its error text is not
            // checked, since the destination already passed the check above.
            CorrectHandle(ref target, out idxResult);
            SetVariable("DSHandle", idxResult);
            SetVariable("DSObject", target);
            if(!node.quiet) {
                Write("Result handle: ");
                WriteLine(target);
            }
            // SetRegistryClear is the success counterpart of SetRegistryForError for the same
            // command name.
            SetRegistryClear(node.name);
            return 0;
        }

        //
        //	- NewVersion	add a version to a file
        //
        private CommandNode ParseNewVersion(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._NewVersion, EvalNewVersion, lex.TokenContents, lex.LineNumber);
            // Same word loop as ParseMove with -compound and -attach added; the first two plain
            // words are the local file path and the target file handle, and every later word is a
            // property.
            string word = lex.NextWordOnLine();
            while(!string.IsNullOrEmpty(word)) {
                if(word.StartsWith("#")) {
                    //
                    //	The word is a comment
                    //
                    lex.RestOfLine();
                    word = null;
                    break;
                }
                if(string.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Quiet flag present
                    //
                    node.quiet = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                // -compound and -attach are accepted here, but EvalNewVersion refuses both, so
                // such a script fails only when it runs.
                if(string.Equals("-compound", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Compound flag present
                    //
                    node.compound = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-attach", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Rendition attachment mode flag present
                    //
                    node.renditionMode = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-help", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(word, "-?")) {
                    //
                    //	Open the help file to the NewVersion command section
                    //
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                if(word.StartsWith("-")) {
                    //
                    //	Unknown option
                    //
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
                    return null;
                }

                //
                //	The word should be a non-option word
                //
                if(node.args.Count == 0) {
                    node.args.Add(word);
                }
                else if(node.args.Count == 1) {
                    node.args.Add(word);
                }
                else {
                    //
                    //	The first two non-option words are already accounted for
                    //	Any subsequent arguments should be extended key=value expressions to define version properties
                    //
                    string newWord = Dequote(word);
                    if(!newWord.Contains("=")) {
                        errorMessage = "Syntax error: " + node.name + ": property should be specified as \"name=value\". Do not understand: " + newWord;
                        return null;
                    }
                    // "summary=" is eight characters, so Substring(8) keeps just the value:
                    // summary=Draft becomes comment=Draft.
                    if(newWord.StartsWith("summary=", StringComparison.OrdinalIgnoreCase)) {
                        //
                        //	Allow version comment property for "summary" to be "comment" also
                        //
                        newWord = "comment=" + newWord.Substring(8);
                    }
                    // After that rewrite, comment is the only accepted property name, matched in
                    // any case, so COMMENT=x passes and title=x fails.
                    if(!newWord.StartsWith("comment=", StringComparison.OrdinalIgnoreCase)) {
                        errorMessage = "Syntax error: " + node.name + ": the only property allowed is version comment (use \"comment=value\"). Do not understand: " + newWord;
                        return null;
                    }
                    node.args.Add(newWord);
                }
                word = lex.NextWordOnLine();
            }
            // With no plain words the message names what the path was meant to point at, checking
            // -compound before -attach when both are given.
            if(node.args.Count == 0) {
                if(node.compound) {
                    errorMessage = "Syntax error: " + node.name + ": missing path to compound document";
                }
                else if(node.renditionMode) {
                    errorMessage = "Syntax error: " + node.name + ": missing path to rendition content element";
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": missing filepath value";
                }
                return null;
            }
            if(node.args.Count == 1) {
                errorMessage = "Syntax error: " + node.name + ": missing file handle";
                return null;
            }
            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Runs a parsed NewVersion: checks the target handle, turns each comment property into a
        /// server field, uploads the local file as a new version through DocuXML.DoPut and reads
        /// the new version's handle from the reply. On success DSHandle, DSObject, DSResultCount
        /// and DSResultHandle describe the target file handle.
        /// </summary>
        private int EvalNewVersion(CommandNode node, out string errorMessage) {
            if(!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            if(DocuXML == null) {
                errorMessage = "Not logged in";
                return -1;
            }
            // These refusals come before any handle or file is looked at, so a compound or attach
            // request fails without server traffic.
            if(node.compound) {
                errorMessage = node.name + ": compound versions are not supported";
                return -1;
            }
            if(node.renditionMode) {
                errorMessage = node.name + ": rendition attachments are not supported";
                return -1;
            }

            // args[1] is the target handle and args[0] the local file; the handle is checked first
            // so property names can be resolved against its class.
            string target = Substitute(node.args[1]).ToString();
            // This overload also returns the handle's object class, which names the property set
            // used below; a non-null errorMessage means the handle cannot be used.
            errorMessage = CorrectHandle(ref target, out string targetClass);
            if(errorMessage != null) {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }
            // Property lookups use the lower-cased target class, a dot and the lower-cased key. A
            // target class of Document with comment= looks up document.summary.
            string targetLower = targetClass.ToLower();
            Dictionary<string, string> versionProperties = new Dictionary<string, string>();
            // Property words start at index 2, after the path and handle; with none, the
            // dictionary stays empty and the upload carries no fields.
            for(int idx = 2; idx < node.args.Count; ++idx) {
                //
                //	The node argument, an extended key=value expression, has already been unquoted
                //
                string[] keyvalue = ((string)node.args[idx]).Split(new char[] { '=' }, 2);
                string key = keyvalue[0];
                string lowerKey = key.ToLower();
                string name = targetLower + "." + lowerKey;
                if(lowerKey.Equals("comment")) {
                    //
                    //	Adjust to internal name
                    //
                    name = targetLower + ".summary";
                }
                // ClarifyProperties must know the class-qualified name, so if the target's class
                // has no summary entry even a comment is refused.
                if(!DocuXML.ClarifyProperties.ContainsKey(name)) {
                    errorMessage = node.name + ": Not a recognized property: " + targetClass + "." + keyvalue[0];
                    SetRegistryForError(node.name);
                    return -1;
                }
                //
                //	Perform environment variable substitution
                //
                string value = Substitute(keyvalue[1]).ToString();
                // When PropertyFormat marks the property as a date format, a value
                // DateTime.TryParse accepts under the current culture is converted to UTC and
                // rewritten in that format; a value it cannot parse is sent as written.
                if(DocuXML.PropertyFormat.ContainsKey(name)) {
                    string fmt = DocuXML.PropertyFormat[name];
                    if(fmt == "iso8601") {
                        // ToUniversalTime treats a parsed time with no zone as local time before
                        // converting it.
                        if(System.DateTime.TryParse(value, out DateTime dateValue)) {
                            value = dateValue.ToUniversalTime().
                                ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    else if(fmt == "rfc1123") {
                        // The pattern writes abbreviated day and month names with the invariant
                        // culture, so the text does not depend on the user's language settings.
                        if(System.DateTime.TryParse(value, out DateTime dateValue)) {
                            value = dateValue.ToUniversalTime().
                                ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
                // The comment property is sent under the field file1_comment; any other recognized
                // property would use the field name ClarifyProperties maps it to.
                if(lowerKey.Equals("comment", StringComparison.OrdinalIgnoreCase)) {
                    key = "file1_comment";
                }
                else {
                    key = DocuXML.ClarifyProperties[name];
                }
                // A repeated key, such as comment= given twice, is refused with an error.
                if(versionProperties.ContainsKey(key)) {
                    errorMessage = node.name + ": " + keyvalue[0] + " property given more than once";
                    SetRegistryForError(node.name);
                    return -1;
                }
                versionProperties.Add(key, value);    //	Use the tidied key
            }
            // The local path is resolved only after all properties pass, so a bad property fails
            // before the file system is touched.
            string source = Substitute(node.args[0]).ToString();
            // A relative path is resolved against the process's current directory, not against the
            // server's current collection.
            if(Path.IsPathRooted(source)) {
                //	Nothing to do
            }
            else {
                //	Expand to an absolute path
                source = Path.Combine(Directory.GetCurrentDirectory(), source);
            }
            // A missing file is reported with the full expanded path, which shows which folder it
            // was resolved against.
            if(!File.Exists(source)) {
                errorMessage = node.name + ": No such file: " + source;
                SetRegistryForError(node.name);
                return -1;
            }
            XmlDocument doc = null;
            try {
                // Any exception from DoPut is handled as a failed upload, the same as a null
                // result, with the exception's message.
                doc = DocuXML.DoPut(source, versionProperties, target, out errorMessage);
            } catch(Exception e) { errorMessage = e.Message; } 
            // doc is null both when DoPut reports a failure and when it throws; errorMessage then
            // holds DoPut's text or the exception message, without the command-name prefix.
            if(doc == null) {
                SetRegistryForError(node.name);
                return -1;
            }
            // The reply must carry a handle at preferred_version/handle/dsref; if it does not, the
            // command fails with the parse error, and no registry status is set on this path.
            string uriResult = ParseCreatedVersion(doc, out errorMessage);
            if(uriResult == null) {
                return -1;
            }
            // The index comes from the target file handle, not from the returned version handle,
            // which is only checked for presence.
            CorrectHandle(ref target, out int idxResult);
            SetVariable("DSHandle", idxResult);
            SetVariable("DSObject", target);
            DSResultCount = 1;
            DSResultHandle = new string[] { target };
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }
        /// <summary>
        /// Reads the handle attribute of the first preferred_version/handle/dsref element under the
        /// reply's root. A missing element or attribute throws inside the try, and the caught
        /// message becomes the error with a null result.
        /// </summary>
        string ParseCreatedVersion(XmlDocument doc, out string errorMessage) {
            string result;
            try {
                result = doc.SelectSingleNode("preferred_version/handle/dsref").Attributes["handle"].InnerText;
            }
            catch(Exception ex) {
                errorMessage = "NewVersion: While parsing results: " + ex.Message;
                return null;
            }
            errorMessage = null;
            return result;
        }

        //
        //	- Open		open a file or directory
        //
        private CommandNode ParseOpen(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._Open, EvalOpen, lex.TokenContents, lex.LineNumber);
            // Same word loop as the other parsers; Open takes at most one plain word, a handle or
            // a title pattern, and -regex switches title matching from wildcards to a regular
            // expression.
            string word = lex.NextWordOnLine();
            while(!string.IsNullOrEmpty(word)) {
                if(word.StartsWith("#")) {
                    //
                    //	The word is a comment
                    //
                    lex.RestOfLine();
                    word = null;
                    break;
                }
                if(string.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Quiet flag present
                    //
                    node.quiet = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-regex", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Regular expression flag present
                    //
                    node.regex = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-help", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(word, "-?")) {
                    //
                    //	Open the help file to the Open command section
                    //
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                if(word.StartsWith("-")) {
                    //
                    //	Unknown option
                    //
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
                    return null;
                }

                //
                //	The word should be a non-option word, and only one is expected
                //
                if(node.args.Count == 0) {
                    node.args.Add(word);
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": excess arguments";
                    return null;
                }
                word = lex.NextWordOnLine();
            }
            // No plain word is allowed; EvalOpen then opens the current collection.
            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Runs a parsed Open. The argument is first tried as a handle; if that fails it is matched
        /// as a title against the current collection's direct members. Exactly one match is
        /// required, and its class decides whether a collection page opens in the browser or the
        /// document is downloaded and opened locally. The final result is judged from the
        /// errorMessage the opener leaves.
        /// </summary>
        private int EvalOpen(CommandNode node, out string errorMessage) {
            if(!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            if(DocuXML == null) {
                errorMessage = "Not logged in";
                return -1;
            }
            string findhandle = null;
            if(node.args.Count > 0){
                findhandle = Substitute(node.args[0]).ToString();
            }
            // Every PROPFIND here asks for this set, compared in any case; "document" supplies the
            // file name later used for the download.
            HashSet<string> properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            properties.Add("handle");
            properties.Add("displayname");
            properties.Add("document");
            properties.Add("getcontentlength");
            properties.Add("getcontenttype");
            properties.Add("parents");
            XmlDocument outXML;
            List<DSObj> resultList;
            List<DSObj> resultCandidates = new List<DSObj>();
            // resultHandle starts as the argument and is set to null whenever the search falls
            // back to the current collection; that null is what selects the title-matching branch
            // below.
            string resultHandle = findhandle;
            string idClass;
            if(resultHandle != null) {
                //	Fix the collection handle
                errorMessage = CorrectHandle(ref resultHandle, out idClass);
                if(errorMessage == null) {
                    //
                    //	Query just the specified collection, so PROPFIND with Depth 0
                    //
                    outXML = DocuXML.DoPropFind(resultHandle, properties, "0", out errorMessage);
                    if(outXML == null) {
                        //	That failed; maybe next try searching the current collection
                        resultHandle = null;
                        // Depth "1" returns the current collection and its direct members, which
                        // the title match below scans.
                        outXML = DocuXML.DoPropFind(DocuXML.CurrentCollection, properties, "1", out errorMessage);
                        if(outXML == null) {
                            errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
                            return -1;
                        }
                    }
                    else {
                        //
                        //	Query succeeded for a specified collection
                        //
                        resultCandidates = DocuXML.ParsePropfind(outXML, out errorMessage);
                        if(resultCandidates == null || resultCandidates.Count == 0) {
                            errorMessage = node.name + ": While processing property data: " + errorMessage;
                            return -1;
                        }
                    }
                }
                else {
                    //	That failed; maybe next try searching the current collection
                    resultHandle = null;
                    outXML = DocuXML.DoPropFind(DocuXML.CurrentCollection, properties, "1", out errorMessage);
                    if(outXML == null) {
                        errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
                        return -1;
                    }
                }
                if(resultHandle == null) {
                    //
                    //	Did a current collection query, so parse it
                    //
                    resultList = DocuXML.ParsePropfind(outXML, out errorMessage);
                    if(resultList != null) {
                        foreach(DSObj f in resultList) {
                            // The collection itself is part of the depth-1 listing, so its own
                            // entry is skipped to keep it from matching the pattern.
                            if(!string.IsNullOrEmpty(DocuXML.CurrentCollection)
                                && DocuXML.CurrentCollection == f.Handle) {
                                continue;
                            }
                            // With -regex the argument is a regular expression; otherwise WinMatch
                            // treats it as a wildcard pattern. Both are tested against the title.
                            if(node.regex
                                ? RegexMatch(findhandle, f.Title)
                                : WinMatch(findhandle, f.Title)) {
                                resultCandidates.Add(f);
                                // The loop stops at the second match, which is enough to report
                                // ambiguity; the handle and class are taken from the first match
                                // only.
                                if(resultCandidates.Count > 1) {
                                    //	Do not allow more than one match
                                    break;
                                }
                                resultHandle = f.Handle;
                                CorrectHandle(ref resultHandle, out idClass, out int idxResult);
                            }
                        }
                    }
                }
            }
            else {
                //
                //	Special case: Open where no args
                //	Query the current directory
                //
                OpenCollection(node, null, out errorMessage);
                if(!string.IsNullOrEmpty(errorMessage)) {
                    return -1;
                }
                return 0;
            }
            // Both counts are checked after either search path; a failed title listing also ends
            // here as not found, replacing the listing's error text.
            if(resultCandidates.Count == 0) {
                errorMessage = node.name + ": Document not found with title \"" + findhandle + "\"";
                SetRegistryForError(node.name);
                return -1;
            }
            if(resultCandidates.Count > 1) {
                errorMessage = node.name + ": Multiple documents found which match title \"" + findhandle + "\"";
                SetRegistryForError(node.name);
                return -1;
            }
            // If no class was found earlier, the handle is corrected once more to derive it before
            // the class decides how to open.
            if(idClass == null) {
                //	Try once more
                CorrectHandle(ref resultHandle, out idClass);
            }
            // A class in the collection list opens as a web page, one in the document list is
            // downloaded, and any other class is refused.
            if(DocuXML.ClassCollection.Contains(idClass)) {
                OpenCollection(node, resultHandle, out errorMessage);
            }
            else if(DocuXML.ClassDocument.Contains(idClass)) {
                string translatedHandle = resultHandle;
                // When TranslateHandle changes the handle, properties are fetched again for the
                // translated handle and replace the candidate that supplies the file name.
                TranslateHandle(ref translatedHandle);
                if(!resultHandle.Equals(translatedHandle)) {
                    //
                    //	This handle refers to a specific version IID rather than the document IID
                    //	Make a new request to get the document IID and any other properties needed
                    //
                    outXML = DocuXML.DoPropFind(translatedHandle, properties, "1", out errorMessage);
                    if(outXML == null) {
                        errorMessage = node.name + ": " + errorMessage;
                        SetRegistryForError(node.name);
                        return -1;
                    }
                    resultCandidates = DocuXML.ParsePropfind(outXML, out errorMessage);
                    if(resultCandidates == null) {
                        errorMessage = node.name + ": While processing property data: " + errorMessage;
                        return -1;
                    }
                }
                // The untranslated handle is used for the download, while resultCandidates[0]
                // supplies the file name.
                OpenDocument(node, resultHandle, resultCandidates[0], out errorMessage);
            }
            else {
                //	Specified handle is not stated to be a document or collection
                errorMessage = node.name + ": Don't know how to open \"" + findhandle + "\" (" + resultHandle + ")";
                SetRegistryForError(node.name);
                return -1;
            }
            // An empty or null errorMessage from OpenCollection or OpenDocument counts as success.
            if(!string.IsNullOrEmpty(errorMessage)) {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Builds the web view address for a collection and opens it with the program registered
        /// for .html. An explicit handle wins over the current collection; with neither, the bare
        /// base URL is opened. Returns what OpenThisFile returns.
        /// </summary>
        private int OpenCollection(CommandNode node, string handle, out string errorMessage) {
            errorMessage = null;
            string urlCollection = DocuXML.DocuShareURL;
            if (!string.IsNullOrEmpty(handle)) {
                // A slash is added only when missing, so base URLs with or without a trailing
                // slash give the same path before dsweb/View/.
                if (!urlCollection.EndsWith("/")) {
                    urlCollection += "/";
                }
                urlCollection += "dsweb/View/";
                urlCollection += handle;
            }
            else if(!string.IsNullOrEmpty(DocuXML.CurrentCollection)) {
                if(!urlCollection.EndsWith("/")) {
                    urlCollection += "/";
                }
                urlCollection += "dsweb/View/";
                urlCollection += DocuXML.CurrentCollection;
            }
            // The page opens with the program registered for .html pages, the browser, looked up
            // as for a downloaded document.
            return OpenThisFile(urlCollection, ".html", out errorMessage);
        }

        /// <summary>
        /// Downloads a document into its own folder under the temp directory and opens it with the
        /// program registered for its extension and verb. The file name comes from the "document"
        /// property when present, else from the title. Returns -1 with errorMessage set on a bad
        /// name, a folder or delete failure, a failed download, or no program found.
        /// </summary>
        private int OpenDocument(CommandNode node, string fileHandle, DSObj o, out string errorMessage, string verb = "open") {
            string filename;
            if (o.properties.ContainsKey("document")) {
                //
                //	Other options for the filename: "displayname", "title", ""objectname"
                //
                filename = o.properties["document"];
            }
            else {
                filename = o.Title;
            }
            string tempRoot = Path.GetTempPath();
            // Slashes in the handle become dashes so the handle forms one folder name; each handle
            // gets its own folder, so two documents with the same file name do not collide.
            string extractDir = Path.Combine(tempRoot, fileHandle.Replace("/", "-"));
            string targetFile = Path.Combine(extractDir, filename);
            // Both checks keep the download inside the temp tree: a handle or file name containing
            // ..\ or a rooted path that resolves elsewhere is refused before any folder is made.
            if(!IsInsideFolder(tempRoot, extractDir) || !IsInsideFolder(extractDir, targetFile)) {
                errorMessage = node.name + ": Invalid file name \"" + filename + "\" for handle " + fileHandle;
                return -1;
            }
            if(!Directory.Exists(extractDir)) {
                try {
                    Directory.CreateDirectory(extractDir);
                }
                catch(Exception e) {
                    errorMessage = node.name + ": Cannot create temp directory \"" + extractDir + "\": " + e.Message;
                    return -1;
                }
            }
            //
            //	We intentionally do not support compound files (bundles) for the "Open" command
            //
            if(!node.quiet) {
                WriteTimestamp();
                Write("Downloading item: ");
                WriteLine(filename);
            }
            // An earlier copy is deleted so the download writes a fresh file; if it cannot be
            // deleted, for example while another program holds it open, the command fails here.
            if(File.Exists(targetFile)) {
                try {
                    File.Delete(targetFile);
                }
                catch(Exception e) {
                    errorMessage = node.name + ": Cannot delete existing file \"" + targetFile + "\": " + e.Message;
                    return -1;
                }
            }
            // Only Edit -lock sets node.locked, which checks the document out.
            string result = DocuXML.DoGet(fileHandle, targetFile, node.locked, out errorMessage);
            if(string.IsNullOrEmpty(result)) {
                return -1;
            }
            // The extension of the server's file name picks the program; a name with no extension
            // gives an empty string.
            string fileExt = Path.GetExtension(filename);
            return OpenThisFile(in targetFile, in fileExt, out errorMessage, verb);
        }
        /// <summary>
        /// Tests whether path resolves under folder once both are made absolute. The folder gets
        /// exactly one trailing separator, so C:\Temp does not contain C:\TempX\a, and the folder
        /// itself does not count as inside. Case is ignored, and a path GetFullPath rejects gives
        /// false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path) {
            try {
                string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception) {
                return false;
            }
        }
        /// <summary>
        /// Launches the program for a local file or URL. The command template comes from the
        /// registry for the verb, then for open, then from FindExecutable; the executable part is
        /// split from the argument template and %1 is replaced by filePath.
        /// </summary>
        private int OpenThisFile(in string filePath, in string extension, out string errorMessage, string verb = "open") {
            //	Get the command for the verb, else the open command
            string commandPath = GetRegisteredApplication(extension, verb) ?? GetRegisteredApplication(extension, "open");
            string arguments;
            if(string.IsNullOrEmpty(commandPath)) {
                //
                //	Fall back to finding an application any old way for this file format
                //
                StringBuilder retv = new StringBuilder();
                string dirPath = Path.GetDirectoryName(filePath);
                // FindExecutable is given the file's name and folder, and any program path it
                // finds is read back from retv.
                FindExecutable(Path.GetFileName(filePath), dirPath, retv);
                if(retv != null) {
                    commandPath = retv.ToString();
                }
            }
            if(string.IsNullOrEmpty(commandPath)) {
                errorMessage = "Do not know how to open file of type " + extension;
                return -1;
            }
            // A registry command often quotes the program path, as in "C:\a.exe" "%1"; this branch
            // handles .exe followed by a closing quote, and the next one handles an unquoted .exe.
            int exeIndex = commandPath.IndexOf(".exe\"", StringComparison.OrdinalIgnoreCase);
            if(exeIndex > 0) {
                // For "C:\a.exe" "%1", exeIndex is 5; the text from index 10, trimmed, is "%1" in
                // quotes, and Substring(1, 8) gives C:\a.exe without quotes. With nothing after
                // the program, the template defaults to the quoted file.
                if(commandPath.Length > exeIndex + 5) {
                    //
                    //	Extract the template string out of the registry
                    //
                    arguments = commandPath.Substring(exeIndex + 5).Trim();
                }
                else {
                    arguments = "\"%1\"";
                }
                //
                //	Extract only the executable itself
                //
                commandPath = commandPath.Substring(1, exeIndex + 3);
            }
            else {
                // For an unquoted C:\a.exe %1, exeIndex is 4: Substring(0, 8) keeps C:\a.exe, and
                // the text after one separating character, trimmed, is the template. With no .exe
                // at all, the whole command is kept as the program and the file path alone is the
                // argument.
                exeIndex = commandPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if(exeIndex > 0) {
                    if(commandPath.Length > exeIndex + 5) {
                        //
                        //	Extract the template string out of the registry
                        //
                        arguments = commandPath.Substring(exeIndex + 5).Trim();
                    }
                    else {
                        arguments = "\"%1\"";
                    }
                    //
                    //	Extract only the executable itself
                    //
                    commandPath = commandPath.Substring(0, exeIndex + 4);
                }
                else {
                    //
                    //	No executable name was extracted from the registry template
                    //
                    arguments = filePath;
                    //
                    //	Keep the executable we found earlier
                    //
                }
            }
            //	The template result assumes the command is to open a single file
            //	Substitute our file information in the template
            arguments = arguments.Replace("%1", filePath).Replace("%u", "");
            // By now %1 in the template holds the file path and %u is removed; Process.Start
            // launches the program with that argument string and does not wait for it to finish.
            if(commandPath != null && arguments != null) {
                Process.Start(commandPath, arguments);
            }
            else {
                errorMessage = "Do not know how to open file of type " + extension;
                return -1;
            }
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Resolves an extension to a command line in two registry steps: the default value of the
        /// extension key gives a class name, and the default value of that class's
        /// shell\mode\command key is the command template. Returns null if either key or value is
        /// missing.
        /// </summary>
        private string GetRegisteredApplication(string extension, string mode) {
            string classesRoot = GetClassesRootKeyDefaultValue(extension);
            if(classesRoot == null) {
                return null;
            }
            if(string.IsNullOrEmpty(mode)) {
                // An empty verb is treated as open.
                mode = "open";
            }
            // Path.Combine joins the parts with backslashes on Windows, giving a key path of the
            // form class\shell\open\command.
            string commandPath =
                GetClassesRootKeyDefaultValue(
                    Path.Combine(classesRoot, "shell", mode, "command")
                );
            if(commandPath == null) {
                return null;
            }
            return commandPath;
        }

        /// <summary>
        /// Gets the (Default) value of a key under HKEY_CLASSES_ROOT
        /// </summary>
        /// <param name="keyPath">Must be of the form "*" or "*\subkey" (without quotation marks)</param>
        /// <returns>The value of (Default) in the key, else <code>null</code> if there's any problem</returns>
        private static string GetClassesRootKeyDefaultValue(string keyPath) {
            // OpenSubKey opens the key read-only, and the using block closes it on every return
            // path.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(keyPath)) {
                if (key == null) return null;    //Can't find key
                object val = key.GetValue(null); //Get (Default) value of key
                if (val == null) return null;
                return val.ToString(); //Turn value into string
            }
        }

        //
        //	- Progress		control Progress flag
        //
        private CommandNode ParseProgress(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._Progress, EvalProgress, lex.TokenContents, lex.LineNumber);
            // These two parsers read whole tokens rather than words; an optional first token is
            // dequoted and stored as the only argument, and a comment token is not taken as one.
            if(lex.NextOnLine() && lex.Token != TokenType.Comment) {
                node.args.Add(
                    Dequote(lex.TokenContents)
                );
            }
            // Any second non-comment token is refused, so "Progress on off" fails at parse time.
            if(lex.NextOnLine() && lex.Token != TokenType.Comment) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }
            errorMessage = null;
            return node;
        }
        /// <summary>
        /// With no argument the current setting is printed; with on or off, in any case,
        /// ProgressEnabled is set. An unrecognized flag returns 1 rather than the -1 used for an
        /// abort.
        /// </summary>
        private int EvalProgress(CommandNode node, out string errorMessage) {
            if(!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            errorMessage = null;
            if(node.args.Count == 0) {
                WriteLine("Progress " + (ProgressEnabled ? "on" : "off"));
                return 0;
            }
            if(node.args.Count == 1) {
                // The flag is substituted at run time, so a variable holding on or off works too.
                string flag = Substitute(node.args[0]).ToString();
                if(flag.Equals("on", StringComparison.OrdinalIgnoreCase)) {
                    ProgressEnabled = true;
                    return 0;
                }
                if(flag.Equals("off", StringComparison.OrdinalIgnoreCase)) {
                    ProgressEnabled = false;
                    return 0;
                }
                errorMessage = "Invalid Progress flag: " + flag;
                return 1;
            }
            errorMessage = "Invalid Progress command";
            return 1;
        }

        //
        //	- Prompt		control Prompt flag
        //
        private CommandNode ParsePrompt(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._Prompt, EvalPrompt, lex.TokenContents, lex.LineNumber);
            if(lex.NextOnLine() && lex.Token != TokenType.Comment) {
                node.args.Add(
                    Dequote(lex.TokenContents)
                );
            }
            if(lex.NextOnLine() && lex.Token != TokenType.Comment) {
                errorMessage = "Syntax error: " + node.name + ": excess arguments";
                return null;
            }
            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Same rules as EvalProgress, applied to PromptEnabled.
        /// </summary>
        private int EvalPrompt(CommandNode node, out string errorMessage) {
            if(!isRunning) {
                errorMessage = "User abort";
                return -1;
            }
            errorMessage = null;
            if(node.args.Count == 0) {
                WriteLine("Prompt " + (PromptEnabled ? "on" : "off"));
                return 0;
            }
            if(node.args.Count == 1) {
                string flag = Substitute(node.args[0]).ToString();
                if(flag.Equals("on", StringComparison.OrdinalIgnoreCase)) {
                    PromptEnabled = true;
                    return 0;
                }
                if(flag.Equals("off", StringComparison.OrdinalIgnoreCase)) {
                    PromptEnabled = false;
                    return 0;
                }
                errorMessage = "Invalid Prompt flag: " + flag;
                return 1;
            }
            errorMessage = "Invalid Prompt command";
            return 1;
        }

        //
        //	- Put			upload a file to a new document
        //
        private CommandNode ParsePut(out string errorMessage) {
            //
            //	Create a command node to return with results
            //
            CommandNode node = new CommandNode(TokenType._Put, EvalPut, lex.TokenContents, lex.LineNumber);
            // Put's word loop: flags may appear anywhere; the first plain word is the local file
            // path and every later plain word must be a name=value property.
            string word = lex.NextWordOnLine();
            while(!string.IsNullOrEmpty(word)) {
                if(word.StartsWith("#")) {
                    //
                    //	The word is a comment
                    //
                    lex.RestOfLine();
                    word = null;
                    break;
                }
                if(string.Equals("-mail", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Mail flag present
                    //
                    node.mailMessage = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Quiet flag present
                    //
                    node.quiet = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                // Split with count 2 keeps everything after the first '=': -type=a=b gives the
                // type a=b, and -type= alone is refused as missing.
                if(word.StartsWith("-type=", StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Custom object type name
                    //
                    string [] typeStr = word.Split(new char[] { '=' }, 2);
                    if (!string.IsNullOrEmpty(typeStr[1])) {
                        node.customObject = typeStr[1];
                        word = lex.NextWordOnLine();
                        continue;
                    }
                    errorMessage = "Syntax error: " + node.name + ": custom collection type name missing: " + word;
                    return null;
                }
                if(string.Equals("-compound", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Compound flag present
                    //
                    node.compound = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-linktype:jobticket", word, StringComparison.OrdinalIgnoreCase)) {
                    //
                    //	Job ticket link type
                    //
                    node.jobTicket = true;
                    word = lex.NextWordOnLine();
                    continue;
                }
                // "-parent:" is eight characters, so Substring(8) keeps the handle that follows;
                // an empty handle is accepted here.
                if(word.StartsWith("-parent:", StringComparison.OrdinalIgnoreCase)) {
                    node.parentHandle = word.Substring(8);
                    word = lex.NextWordOnLine();
                    continue;
                }
                if(string.Equals("-help", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("-h", word, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(word, "-?")) {
                    //
                    //	Open the help file to the Put command section
                    //
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                if(word.StartsWith("-")) {
                    //
                    //	Unknown option
                    //
                    errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
                    return null;
                }

                //
                //	The word should be a non-option word
                //
                if(node.args.Count > 0 && !word.Contains("=")) {
                    errorMessage = "Syntax error: " + node.name + ": property should be specified as \"name=value\". Do not understand: " + word;
                    return null;
                }

                node.args.Add(word);
                word = lex.NextWordOnLine();
            }
            // Only the path is required, and no limit is set on the number of property words.
            if(node.args.Count == 0) {
                if(node.compound) {
                    errorMessage = "Syntax error: " + node.name + ": missing path to compound document";
                }
                else {
                    errorMessage = "Syntax error: " + node.name + ": missing filepath value";
                }
                return null;
            }
            errorMessage = null;
            return node;
        }
    }
}
