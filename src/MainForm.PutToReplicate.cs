using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace DorsaZo
{
    public partial class MainForm : Form
    {
        #region Evaluate 'put'

        /// <summary>
        /// Uploads the local file or files matching args[0] into the current collection (or the
        /// -parent: one), either as new documents or as versions of items with the same title.
        /// Returns 0 on success, or -1 with errorMessage set.
        /// </summary>
        private int EvalPut(CommandNode node, out string errorMessage)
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

            if (node.compound)
            {
                // This is a compound document or a document profile; 
                // Not supported
                errorMessage = node.name + ": compound documents are not supported";
                return -1;
            }

            if (node.jobTicket)
            {
                // This is a print job ticket; 
                // Not supported
                errorMessage = node.name + ": job tickets are not supported";
                return -1;
            }

            if (node.mailMessage)
            {
                // This is a mail message;
                // Not supported
                errorMessage = node.name + ": mail messages are not supported";
                return -1;
            }

            string objectClass = "Document"; // Default object to "put" is the base Document object
            // Property keys are looked up with the lower-case class name, while objectClass keeps
            // its case for the server.
            string lwrObjectClass = objectClass.ToLower(); // Clarify class names are case-insenstive; maybe need this for custom objects

            if (!string.IsNullOrEmpty(node.customObject))
            {
                // Custom Document-derived object
                objectClass = Substitute(node.customObject).ToString();
                if (string.IsNullOrEmpty(objectClass))
                {
                    errorMessage = node.name + ": custom object name is empty";
                    SetRegistryForError(node.name);
                    return -1;
                }

                // Confirm it's a Document-derived class
                lwrObjectClass = objectClass.ToLower();
                // Only classes listed in ClassDocument can be uploaded with put.
                if (!DocuXML.ClassDocument.Contains(lwrObjectClass))
                {
                    errorMessage = node.name + ": custom object name is not a Document-derived custom object: " + objectClass;
                    SetRegistryForError(node.name);
                    return -1;
                }

                // canonize
                DocuXML.ClassDocument.TryGetValue(objectClass, out objectClass);
            }

            // Process property values from 'args':
            Dictionary<string, string> properties = new Dictionary<string, string>();
            // args[0] is the file spec, so properties start at index 1. Each is "name=value" split
            // at the first '=' only, so "title=a=b" gives name "title" and value "a=b". The lookup
            // key is the lower-case class and name, e.g. "document.title".
            for (int i = 1; i < node.args.Count; i++)
            {
                string[] propVal = ((string)node.args[i]).Split(new[] { '=' }, 2);
                string key = lwrObjectClass + "." + propVal[0].ToLower();

                if (!DocuXML.ClarifyProperties.ContainsKey(key))
                {
                    errorMessage = node.name + ": Not a recognized property: " + objectClass + "." + propVal[0];
                    SetRegistryForError(node.name);
                    return -1;
                }

                string value = Substitute(propVal[1]).ToString();

                // Ensure that date-time properties are in the correct format:
                if (DocuXML.PropertyFormat.ContainsKey(key))
                {
                    string timeFormat = DocuXML.PropertyFormat[key];

                    // A value that parses as a date is converted from local time to UTC and
                    // written as yyyy-MM-ddTHH:mm:ssZ. A value that does not parse is sent
                    // unchanged.
                    if (timeFormat == "iso8601")
                    {
                        // If it parses as a date, convert to an "ISO8601-rigorous" date:
                        if (DateTime.TryParse(value, out DateTime date))
                        {
                            DateTime dt = date.ToUniversalTime();
                            value = dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    else if (timeFormat == "rfc1123")
                    {
                        // The same rule applies to RFC 1123: the UTC value is written as day name,
                        // day, month name, year, time and "GMT".
                        if (DateTime.TryParse(value, out DateTime date))
                        {
                            DateTime dt = date.ToUniversalTime();
                            value = dt.ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }

                // ClarifyProperties converts Clarify_Name to the Ui_name that shows up in DocuShare;
                // Use Ui_name in HTTP query:
                string mapto = DocuXML.ClarifyProperties[key];

                // The HTTP query uses "title" for the display name:
                if (mapto.Equals("displayname"))
                {
                    mapto = "title";
                }

                // Two arguments that map to the same property name make Add throw
                // ArgumentException, which this method does not catch.
                properties.Add(mapto, value);
            }


            // Get first arg; args[0] is the file to put or a wildcard thereof
            string filespec = Substitute(node.args[0]).ToString();
            string currentPath;
            // A rooted spec is split at its last backslash: "C:\docs\*.pdf" gives folder "C:\docs"
            // and pattern "*.pdf".
            if (Path.IsPathRooted(filespec))
            {
                // The arg has a root
                string[] split = filespec.Split('\\');
                // The last in split is the file name or a pattern, e.g., "*.pdf"
                filespec = split[split.Length - 1];

                // Path:
                string[] folderParts = split.Take(split.Length - 1).ToArray();
                currentPath = string.Join("\\", folderParts);
            }
            else
            {
                currentPath = Directory.GetCurrentDirectory();
                // A relative spec with a folder part is resolved against the current directory:
                // "sub\*.pdf" searches the "sub" folder under it for "*.pdf".
                if (filespec.Contains("\\"))
                {
                    currentPath = Path.Combine(currentPath, Path.GetDirectoryName(filespec));
                    filespec = Path.GetFileName(filespec);
                }
            }

            // Match to file(s):
            string[] fileMatches;
            // GetFiles throws for a missing folder or an invalid pattern, and its message becomes
            // the command error.
            try
            {
                // Match given a folder path
                fileMatches = Directory.GetFiles(currentPath, filespec);
            }
            catch (Exception e)
            {
                errorMessage = node.name + ": " + e.Message;
                SetRegistryForError(node.name);
                return -1;
            }

            // No match counts as an error; the message quotes the argument before substitution.
            if (fileMatches.Length < 1)
            {
                errorMessage = node.name + ": No matches for: " + node.args[0];
                SetRegistryForError(node.name);
                return -1;
            }

            // These locals shadow the fields of the same name and are copied into them after the
            // loop.
            int DSResultCount = 0; // Count of result handles
            var DSResultHandle = new ArrayList(); // store for result handle(s) (for variables)

            // Handle possibility of interaction with user (clash)

            // The existing items of the collection come from a single depth-1 PROPFIND on the
            // -parent: collection, else on 'CurrentCollection'
            string destinationHandle = String.IsNullOrEmpty(node.parentHandle) ? DocuXML.CurrentCollection : Substitute(node.parentHandle).ToString();
            if (String.IsNullOrEmpty(destinationHandle))
            {
                errorMessage = node.name + ": No current collection (need to CD?)";
                SetRegistryForError(node.name);
                return -1;
            }

            // The collection is listed once, before the loop. Files uploaded earlier in this same
            // command are therefore not in objList and never count as clashes for later files.
            HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "document", "getcontentlength" };
            XmlDocument content = DocuXML.DoPropFind(destinationHandle, props, "1", out errorMessage);
            if (content == null)
            {
                SetRegistryForError(node.name);
                return -1;
            }

            List<DSObj> objList = DocuXML.ParsePropfind(content, out errorMessage);
            if (objList == null)
            {
                SetRegistryForError(node.name);
                return -1;
            }

            bool abort = false;

            for (int i = 0; i < fileMatches.Length; i++)
            {
                string uploadpath = fileMatches[i];
                string uploadTitle = Path.GetFileName(uploadpath);
                // A title property gives every matched file the same title, so with a wildcard all
                // files are compared against one name.
                if (properties.ContainsKey("title"))
                {
                    uploadTitle = properties["title"]; // use title
                }

                // Cleared for each file so the check after the try block reacts only to a failure
                // of this file.
                errorMessage = null;

                XmlDocument createdDoc;
                string putToHandle = null; // Decide simple doc create or place new version on existing
                bool doDoc = true;
                abort = false;

                try
                {
                    // Modal prompts, iff:
                    //  -- titles clash (and inquiry is enabled) and either the user wants a prompt or wants to create a new document instead of uploading a (new) version; *or*
                    //  -- user always wants prompt, even if not a title clash
                    if (ParamUploadClashPrompt != 0 || ParamUploadAsNewDoc == 0)
                    {
                        foreach (DSObj dsObj in objList)
                        {
                            // When PromptEnabled is set, a dialog is shown for every existing
                            // item, not once per file. "No" skips only this item's clash check and
                            // leaves doDoc false. The file is then not uploaded unless a later
                            // clash sets doDoc or putToHandle again.
                            if (PromptEnabled)
                            {
                                var dlg = new ConfirmationDialog
                                {
                                    Alert = dsObj.Handle.Split('-')[0] + ":",
                                    Detail = uploadTitle,
                                    ObjectHandle = dsObj.Handle,
                                    ConfirmLabel = "Upload"
                                };

                                DialogResult result = dlg.ShowDialog();

                                if (result == DialogResult.No)
                                {
                                    errorMessage = "User skipped upload.";
                                    if (!node.quiet)
                                    {
                                        WriteTimestamp();
                                        WriteLine(errorMessage);
                                    }

                                    doDoc = false;
                                    continue;
                                }

                                if (result == DialogResult.Cancel)
                                {
                                    errorMessage = "User aborted upload(s).";
                                    if (!node.quiet)
                                    {
                                        WriteTimestamp();
                                        WriteLine(errorMessage);
                                    }

                                    doDoc = false;
                                    abort = true;
                                    break;
                                }
                            }

                            // Title clash detected, and prompt for clash is enabled:
                            if (uploadTitle.Equals(dsObj.Title, StringComparison.OrdinalIgnoreCase))
                            {
                                if (ParamUploadClashPrompt != 0)
                                {
                                    var dlg = new ConfirmationDialog
                                    {
                                        Alert = dsObj.Handle.Split('-')[0] + " already exists:",
                                        Detail = uploadTitle,
                                        ObjectHandle = dsObj.Handle,
                                        ConfirmLabel = "Upload",
                                        Elaboration = ParamUploadAsNewDoc == 0
                                            ? "Upload as a new version?"
                                            : "Upload as a new document?"
                                    };

                                    DialogResult result = dlg.ShowDialog();

                                    if (result == DialogResult.No)
                                    {
                                        errorMessage = "User skipped upload. Item already exists.";
                                        if (!node.quiet)
                                        {
                                            WriteTimestamp();
                                            WriteLine(errorMessage);
                                        }

                                        doDoc = false;
                                        continue;
                                    }

                                    if (result == DialogResult.Cancel)
                                    {
                                        errorMessage = "User aborted upload(s).";
                                        if (!node.quiet)
                                        {
                                            WriteTimestamp();
                                            WriteLine(errorMessage);
                                        }

                                        doDoc = false;
                                        abort = true;
                                        break;
                                    }

                                    // Any other dialog result moves on to the next item without
                                    // changing doDoc or putToHandle.
                                    if (result != DialogResult.Yes)
                                    {
                                        continue;
                                    }

                                    // "Yes" picks this item as the version target. In new-document
                                    // mode doDoc is also true, and because doDoc is tested first,
                                    // a new document is created instead.
                                    putToHandle = dsObj.Handle;
                                    doDoc = ParamUploadAsNewDoc != 0;
                                    break;
                                }

                                // Without a prompt, the first item whose title matches receives
                                // the file as a new version.
                                if (ParamUploadAsNewDoc == 0)
                                {
                                    // Do not prompt and do not create new Document; just put a version:
                                    doDoc = false;
                                    putToHandle = dsObj.Handle;
                                    break;
                                }
                            }
                        }
                    }

                    // A cancel ends the file loop. Files already uploaded keep their results, and
                    // isRunning is cleared after the results are stored.
                    if (abort)
                    {
                        createdDoc = null;
                        errorMessage = null;
                        break;
                    }

                    // doDoc is tested before putToHandle, so a new document is created whenever
                    // doDoc is true. When both are unset the file is skipped silently, because
                    // createdDoc and errorMessage stay null.
                    if (doDoc)
                    {
                        if (!node.quiet)
                        {
                            WriteTimestamp();
                            WriteLine("Uploading " + uploadpath);
                        }

                        // Only the exact, case-sensitive name "Document" uses the plain DoPut; any
                        // other class is passed to the server.
                        if (objectClass.Equals("Document"))
                        {
                            createdDoc = DocuXML.DoPut(uploadpath, properties, destinationHandle, out errorMessage);
                        }
                        else
                        {
                            createdDoc = DocuXML.DoPut(uploadpath, properties, destinationHandle, objectClass,
                                out errorMessage);
                        }
                    }
                    else if (putToHandle != null)
                    {
                        if (!node.quiet)
                        {
                            WriteTimestamp();
                            WriteLine("Uploading " + uploadpath);
                        }

                        // If 'comment' property exists, use it to populate the version comment ("file1_comment");
                        // else use the summary to populate the version comment.
                        Dictionary<string, string> newVerProps = new Dictionary<string, string>();
                        // Only file1_comment is sent with a new version; the other properties
                        // given with the command are not applied to the existing item. "comment"
                        // takes precedence over "summary".
                        if (properties.ContainsKey("comment"))
                        {
                            newVerProps.Add("file1_comment", properties["comment"]);
                            newVerProps.Remove("comment");
                        }
                        else if (properties.ContainsKey("summary"))
                        {
                            newVerProps.Add("file1_comment", properties["summary"]);
                        }

                        if (objectClass.Equals("Document"))
                        {
                            createdDoc = DocuXML.DoPut(uploadpath, newVerProps, putToHandle, out errorMessage);
                        }
                        else
                        {
                            createdDoc = DocuXML.DoPut(uploadpath, newVerProps, putToHandle, objectClass,
                                out errorMessage);
                        }
                    }
                    else
                    {
                        createdDoc = null;
                        errorMessage = null;
                    }
                }
                catch (Exception e)
                {
                    createdDoc = null;
                    errorMessage = e.Message;
                }

                if (createdDoc != null)
                {
                    // A response without a handle ends the command here, as does an upload error
                    // below. Results of files uploaded before it are not written to the DSResult
                    // fields, which happens only after the loop.
                    string resultPath = ParseCreatedDocument(createdDoc, out errorMessage);
                    if (resultPath == null)
                    {
                        SetRegistryForError(node.name);
                        return -1;
                    }

                    CorrectHandle(ref resultPath, out int resultHandle);
                    // After the loop, DSHandle and DSObject hold the result of the last uploaded
                    // file.
                    SetVariable("DSHandle", resultHandle);
                    SetVariable("DSObject", resultPath);
                    DSResultCount++;
                    DSResultHandle.Add(resultPath);
                    if (!node.quiet)
                    {
                        WriteTimestamp();
                        WriteLine("Result handle: " + resultPath);
                    }
                }
                else if (errorMessage != null)
                {
                    SetRegistryForError(node.name);
                    return -1;
                }
            }

            this.DSResultCount = DSResultCount;
            this.DSResultHandle = (string[])DSResultHandle.ToArray(typeof(string));

            // Stop the script if the user aborted at the modal prompt
            if (abort)
            {
                // Stops the rest of the script while this command still reports success.
                isRunning = false;
            }

            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Returns the handle attribute of the dsref under the response's handle element, e.g.
        /// "Document-9773", where that element sits under the root or under its prop element. If
        /// any part of that path is missing, it returns null with the exception message.
        /// </summary>
        private string ParseCreatedDocument(XmlDocument doc, out string errorMessage)
        {
            // Response should look like this:
            // <?xml version="1.0" encoding="UTF-8"?>
            // <propstat>
            //  <prop>
            //   <displayname>Test Document</displayname>
            //   <handle>
            //    <dsref handle="Document-9773" />
            //   </handle>
            //   <moduser>
            //    <dsref handle="Principal-9761" />
            //   </moduser>
            //   <modifydate>Thu, 07 Feb 2019 04:04:59 GMT</modifydate>
            //  </prop>
            //  <status>HTTP/1.1 200 OK</status>
            // </propstat>
            errorMessage = null;
            string handle = null;
            try
            {
                handle = doc.SelectSingleNode("./*/handle/dsref | ./*/prop/handle/dsref").Attributes["handle"].InnerText;
            }
            catch (Exception ex)
            {
                if (String.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = ex.Message;
                }
                else
                {
                    errorMessage += (", " + ex.Message);
                }
            }

            return handle;
        }
        #endregion

        #region Evaluate 'remove'

        /// <summary>
        /// Parses the remove arguments: the -q and -help options, then a handle and one or more
        /// property names. A '#' word starts a comment. Returns null with errorMessage on any
        /// syntax error or help request.
        /// </summary>
        private CommandNode ParseRemoveProps(out string errorMessage)
        {
            CommandNode node = new CommandNode(TokenType._RemoveProps, EvalRemoveProps, lex.TokenContents, lex.LineNumber);
            string next = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(next))
            {
                // Everything after a '#' word is discarded, including later options.
                if (next.StartsWith("#"))
                {
                    lex.RestOfLine();
                    next = null;
                    break;
                }
                if (String.Equals("-quiet", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-q", next, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else if (String.Equals("-help", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-h", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(next, "-?"))
                {
                    // Help opens the manual section and returns null, so no node is built and
                    // parsing stops.
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                {
                    if (next.StartsWith("-"))
                    {
                        errorMessage = "Syntax error: " + node.name + ": do not understand option: " + next;
                        return null;
                    }

                    // Remove takes bare property names; a name=value form is refused here rather
                    // than at run time.
                    if (next.Contains("="))
                    {
                        errorMessage = "Syntax error: " + node.name + ": argument has '='; should be only the property name";
                        return null;
                    }

                    // Handle and property names are checked at 'Eval' time:
                    node.args.Add(next);
                }

                next = lex.NextWordOnLine();
            }

            // Check required number of non-option args ("Handle-nnnn"):
            if (node.args.Count == 0)
            {
                errorMessage = "Syntax error: " + node.name + ": missing handle and property name values";
                return null;
            }

            // At least a handle and one property name are required, with no upper limit.
            if (node.args.Count == 1)
            {
                errorMessage = "Syntax error: " + node.name + ": missing property name value";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Clears the named properties of the object at args[0] (a PROPPATCH with empty values,
        /// which is how the protocol clears) and drops the script variables setprops keeps for them.
        /// </summary>
        private int EvalRemoveProps(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                SetRegistryForError(node.name);
                return -1;
            }

            if (DocuXML == null)
            {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            string handle = Substitute(node.args[0]).ToString();
            errorMessage = CorrectHandle(ref handle, out string handleClass, out int handleIndex);
            if (errorMessage != null)
            {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            // Names are checked as setprops checks them; one bad name aborts before any request.
            // The indexer lets a repeated name through once.
            Dictionary<string, string> props = new Dictionary<string, string>();
            for (int j = 1; j < node.args.Count; j++)
            {
                string propName = ((string)node.args[j]).ToLower();
                if (MapToDS.ContainsKey(propName))
                {
                    propName = MapToDS[propName];
                }
                string testKey = handleClass.ToLower() + "." + propName;
                if (!DocuXML.ClarifyProperties.ContainsKey(testKey))
                {
                    errorMessage = node.name + ": Not a recognized property: " + handleClass + "." + node.args[j];
                    SetRegistryForError(node.name);
                    return -1;
                }
                // The server name is tested, so a label such as "owner" is refused too.
                string serverName = DocuXML.ClarifyProperties[testKey];
                if (serverName.Equals("entityowner"))
                {
                    errorMessage = node.name + ": " + node.args[j] + " property cannot be changed";
                    SetRegistryForError(node.name);
                    return -1;
                }
                props[serverName] = string.Empty;
            }

            if (String.IsNullOrEmpty(DocuXML.DoPropPatch(handle, props, out errorMessage)))
            {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            foreach (string key in props.Keys)
            {
                UserVariables.Remove(key.ToLower());
            }

            if (!node.quiet)
            {
                WriteLine("Removed " + string.Join(", ", props.Keys) + " from " + handle);
            }
            SetVariable("DSHandle", handleIndex);
            SetVariable("DSObject", handle);
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        #endregion

        #region Evaluate 'rename'

        /// <summary>
        /// Parses rename: exactly a handle and a new title, with the same option and comment rules
        /// as the other parsers.
        /// </summary>
        private CommandNode ParseRename(out string errorMessage)
        {
            CommandNode node = new CommandNode(TokenType._Rename, EvalRename, lex.TokenContents, lex.LineNumber);
            string next = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(next))
            {
                if (next.StartsWith("#"))
                {
                    lex.RestOfLine();
                    next = null;
                    break;
                }
                if (String.Equals("-quiet", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-q", next, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else if (String.Equals("-help", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-h", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(next, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                {
                    if (next.StartsWith("-"))
                    {
                        errorMessage = "Syntax error: " + node.name + ": do not understand option: " + next;
                        return null;
                    }

                    // Handle for non-repeat args ("Handle-nnnn") are checked at 'Eval' time
                    if (node.args.Count >= 2)
                    {
                        errorMessage = "Syntax error: " + node.name + ": excess arguments";
                        return null;
                    }

                    node.args.Add(next);
                }

                next = lex.NextWordOnLine();
            }

            // Check required number of non-option args ("Handle-nnnn"):
            if (node.args.Count == 0)
            {
                errorMessage = "Syntax error: " + node.name + ": handle and title arguments missing";
                return null;
            }
            if (node.args.Count == 1)
            {
                errorMessage = "Syntax error: " + node.name + ": title argument missing";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Sets the displayname of the object at args[0] to args[1] and copies the new value into
        /// the script variables.
        /// </summary>
        private int EvalRename(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                SetRegistryForError(node.name);
                return -1;
            }

            if (DocuXML == null)
            {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            // First arg is handle of target object
            string handle = Substitute(node.args[0]).ToString();
            // A non-null result from CorrectHandle is an error message.
            errorMessage = CorrectHandle(ref handle, out int handleIndex);
            if (errorMessage != null)
            {
                errorMessage = node.name + ": " + errorMessage;
                SetRegistryForError(node.name);
                return -1;
            }

            string title = Substitute(node.args[1]).ToString();
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { "displayname", title }
            };
            // Perform "Rename"
            if (String.IsNullOrEmpty(DocuXML.DoPropPatch(handle, props, out errorMessage)))
            {
                SetRegistryForError(node.name);
                return -1;
            }

            // Properties returned mapped into user variables; some, e.g., 'displayname', have
            // Clarify Eclipse attribute names; these are mapped to script variable names; Update the
            // script variables:
            foreach (KeyValuePair<string, string> kvp in props)
            {
                // Variables are keyed in lower case. MapFromDS turns a server property name into
                // its script variable name when it has an entry, and an existing variable is
                // overwritten.
                string key = kvp.Key.ToLower();
                if (MapFromDS.ContainsKey(key))
                {
                    key = MapFromDS[key];
                }
                if (UserVariables.ContainsKey(key))
                {
                    UserVariables[key] = kvp.Value;
                }
                else
                {
                    UserVariables.Add(key, kvp.Value);
                }
            }

            SetVariable("DSHandle", handleIndex);
            SetVariable("DSObject", handle);
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        #endregion

        #region Evaluate replicate

        /// <summary>
        /// Parses replicate: a source handle, then an optional destination handle, a server key and
        /// a fourth value. -v or -versions copies every version instead of only the latest.
        /// </summary>
        private CommandNode ParseReplicate(out string errorMessage)
        {
            CommandNode node = new CommandNode(TokenType._Replicate, EvalReplicate, lex.TokenContents, lex.LineNumber);
            string next = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(next))
            {
                if (next.StartsWith("#"))
                {
                    lex.RestOfLine();
                    next = null;
                    break;
                }
                if (String.Equals("-quiet", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-q", next, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else if (String.Equals("-versions", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-v", next, StringComparison.OrdinalIgnoreCase))
                {
                    node.allVersions = true;
                }
                else if (String.Equals("-help", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals("-h", next, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(next, "-?"))
                {
                    DorsaZo.OpenManualSection(node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                {
                    if (next.StartsWith("-"))
                    {
                        errorMessage = "Syntax error: " + node.name + ": do not understand option: " + next;
                        return null;
                    }

                    // Handle for non-repeat args ("Handle-nnnn") are checked at 'Eval' time
                    if (node.args.Count >= 4)
                    {
                        errorMessage = "Syntax error: " + node.name + ": excess arguments";
                        return null;
                    }

                    node.args.Add(next);
                }

                next = lex.NextWordOnLine();
            }

            // Check required number of non-option args ("Handle-nnnn"):
            if (node.args.Count == 0)
            {
                errorMessage = "Syntax error: " + node.name + ": missing replicated-object-handle value";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Copies a document or collection into a collection, on this server or on the server named
        /// by args[2]. Prints the result pairs and sets DSHandle and DSObject from the first
        /// destination.
        /// </summary>
        private int EvalReplicate(CommandNode node, out string errorMessage)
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

            // A fourth argument passes parsing but is refused here.
            if (node.args.Count == 4)
            {
                errorMessage = node.name + ": Do not know how to handle supplied userAuthToken";
                return -1;
            }

            // First arg is handle of source object
            string handle = Substitute(node.args[0]).ToString();
            string originHandle = handle;

            // Cleared before validation, so a failed replicate leaves no results from an earlier
            // command.
            DSResultCount = 0;
            DSResultHandle = new string[0]; // clear in case of error

            // Both flags are set only on the path that passes every check; every other path
            // returns first.
            bool docClass, colClass;
            errorMessage = CorrectHandle(ref originHandle, out string originClass);
            if (errorMessage == null)
            {
                // Put back class name in canonical (Ui) form - requires classname tables 
                // associated with the Clarify Eclipse HTTP-dav end point:
                if (DocuXML.ClarifyClasses.ContainsKey(originClass.ToLower()))
                {
                    originClass = DocuXML.ClarifyClasses[originClass.ToLower()];
                    HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname" };
                    // A depth-0 PROPFIND only confirms that the object exists; its error text is
                    // discarded.
                    if (DocuXML.DoPropFind(originHandle, props, "0", out string _) != null)
                    {
                        docClass = DocuXML.ClassDocument.Contains(originClass);
                        colClass = DocuXML.ClassCollection.Contains(originClass);
                        // We know about these:
                        if (!(docClass || colClass))
                        {
                            errorMessage = node.name + ": Do not know how to replicate object with handle: " + handle;
                            SetRegistryForError(node.name);
                            return -1;
                        }
                    }
                    else
                    {
                        errorMessage = node.name + ": Object failed PROPFIND (does not exist?); handle: " + handle;
                        SetRegistryForError(node.name);
                        return -1;
                    }
                }
                else
                {
                    errorMessage = node.name + ": Object class not recognized; handle: " + handle;
                    SetRegistryForError(node.name);
                    return -1;
                }
            }
            else
            {
                errorMessage = node.name + ": Object not recognized; handle: " + handle;
                SetRegistryForError(node.name);
                return -1;
            }

            // Server where destination container (e.g., Folder) resides:
            ObrefenHttpXML destServer = DocuXML; // Default

            // A third arg may nominate another server:
            if (node.args.Count > 2)
            {
                // Not the default value; need a login to server end-point
                string targetKey = node.args[2].ToString();
                // GetContext supplies the server for this key, and its error is reported with the
                // command name.
                destServer = GetContext(targetKey, out errorMessage);
                if (destServer == null)
                {
                    errorMessage = node.name + ": " + errorMessage;
                    SetRegistryForError(node.name);
                    return -1;
                }
            }

            // Handle for 'destination' (blank (fall back to current collection), or "Collection-nnnn") of replicate:
            // Default to "CurrentCollection":
            string destinationHandle = destServer.CurrentCollection;
            if (node.args.Count > 1)
            {
                // destinationHandle keeps the substituted text; the copy in destHandle is used
                // only for the checks below.
                destinationHandle = Substitute(node.args[1]).ToString();
                string destHandle = destinationHandle;
                errorMessage = CorrectHandle(in destServer, ref destHandle, out string destClass);
                if (errorMessage == null)
                {
                    // Put back class name in canonical (Ui) form - requires classname tables 
                    // associated with the Clarify Eclipse HTTP-dav end point:
                    if (destServer.ClarifyClasses.ContainsKey(destClass.ToLower()))
                    {
                        destClass = destServer.ClarifyClasses[destClass.ToLower()];
                        HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname" };
                        if (destServer.DoPropFind(destHandle, props, "0", out string _) != null)
                        {
                            // We know about these:
                            if (!destServer.ClassCollection.Contains(destClass))
                            {
                                errorMessage = "Do not know how to replicate to non-Collection object with handle: " + destHandle;
                                SetRegistryForError(node.name);
                                return -1;
                            }
                        }
                        else
                        {
                            errorMessage = "Object failed PROPFIND (does not exist?); handle: " + destHandle;
                            SetRegistryForError(node.name);
                            return -1;
                        }
                    }
                    else
                    {
                        errorMessage = node.name + ": Object class not recognized; handle: " + destHandle;
                        SetRegistryForError(node.name);
                        return -1;
                    }
                }
                else
                {
                    errorMessage = node.name + ": Object not recognized; handle: " + destHandle;
                    SetRegistryForError(node.name);
                    return -1;
                }
            }

            // This is null only when no destination was given and there is no current collection.
            if (destinationHandle == null)
            {
                errorMessage = "No destination collection specified";
                SetRegistryForError(node.name);
                return -1;
            }

            // A class listed as both Collection and Document is replicated as a collection.
            if (colClass)
            {
                if (ReplicateCollection(node, originHandle, destinationHandle, destServer, out errorMessage) != 0)
                {
                    SetRegistryForError(node.name);
                    return -1;
                }
            }
            else if (docClass)
            {
                // Use replication for documents
                if (ReplicateDocument(node, originHandle, destinationHandle, destServer, out errorMessage) != 0)
                {
                    SetRegistryForError(node.name);
                    return -1;
                }
            }
            else
            {
                errorMessage = node.name + ": Object is neither a Collection nor a Document; handle: " + handle;
                SetRegistryForError(node.name);
                return -1;
            }

            if (!node.quiet)
            {
                // Entries alternate origin and destination, so i steps by two: entries 0 and 1
                // form pair 1, and entries 2 and 3 form pair 2.
                for (int i = 0; i < DSResultCount; i += 2)
                {
                    WriteLine(
                        (
                            "Result handle pair " + (i / 2 + 1).ToString()
                            + ": " + DSResultHandle[i]
                            + " --> " + DSResultHandle[i + 1]
                        )
                    );
                }
            }
            // Index 1 is the destination of the first pair; a document without versions gives none.
            string theHandle = String.Empty;
            int theHandleNum = -1;
            if (DSResultCount > 1)
            {
                theHandle = DSResultHandle[1];
                CorrectHandle(ref theHandle, out theHandleNum);
            }
            SetVariable("DSHandle", theHandleNum);
            SetVariable("DSObject", theHandle);
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Copies one document with its versions into destParentHandle on destServer. It creates a
        /// placeholder document with an empty file, uploads each chosen version into it, then
        /// clears isPlaceholder and deletes the placeholder version. Returns 0 on success, or -1
        /// with errorMessage set.
        /// </summary>
        private int ReplicateDocument(CommandNode node, string sourceHandle, string destParentHandle, ObrefenHttpXML destServer, out string errorMessage)
        {
            HashSet<string> props = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "handle", "displayname", "document", "versions" };
            // Results continue from the current DSResultCount and DSResultHandle, so new pairs are
            // appended after those already recorded. They are written back only on success.
            int newCount = DSResultCount;
            int iNewHandle = 0;
            ArrayList newHandles = new ArrayList(DSResultHandle);
            // The class comes from the handle prefix, e.g. "Document-9773" gives "Document", in
            // whatever case the handle used.
            string sourceClass = sourceHandle.Split('-')[0]; // We don't know the exact canonical case, which is important if the class is different on the destination end-point

            if (!destServer.ClarifyClasses.ContainsKey(sourceClass.ToLower()))
            {
                // Destination end-point doesn't know about this class
                errorMessage = node.name + ": Destination server does not have a matching object class " + sourceClass;
                return -1;
            }

            // Add the class's properties to the query
            AddProperties(props, sourceClass, DocuXML);

            if (!node.quiet)
            {
                WriteTimestamp();
                WriteLine("Querying document revisions: " + sourceHandle);
            }

            // Get a property set for each version: a propstat with an absolute handle for each:
            XmlDocument propResponse;
            try
            {
                propResponse = DocuXML.DoPropFind(sourceHandle, props, "1", out errorMessage);
            }
            catch (Exception e)
            {
                errorMessage = node.name + ": Unable to retrieve properties for " + sourceHandle + "\n" + e.Message;
                return -1;
            }

            if (propResponse == null)
            {
                errorMessage = node.name + ": No properties retrieved for " + sourceHandle;
                return -1;
            }

            // One DSObj for every version:
            List<DSObj> sourceObjs = DocuXML.ParsePropfind(propResponse, out errorMessage);
            if (sourceObjs == null || sourceObjs.Count == 0)
            {
                errorMessage = node.name + ": Do not understand server response to PROPFIND for handle \"" + sourceHandle + "\": " + errorMessage;
                return -1;
            }
            // The first returned object supplies both the native file name and the title of the
            // copy.
            var aSourceObj = sourceObjs[0];
            string nativeFileName;
            // In lie of an explicit name for the uploaded native file, derive a name:
            if (aSourceObj.properties.ContainsKey("document") && !string.IsNullOrEmpty(aSourceObj.properties["document"]))
            {
                // Documents that already have content carry their native file name:
                nativeFileName = aSourceObj.properties["document"];
            }
            else
            {
                // Not a document with a content file; fall back to the title
                nativeFileName = aSourceObj.Title;
            }

            // Make a temp file:
            var tmpFilePath = Path.GetTempFileName();
            try
            {
                if (File.Exists(tmpFilePath))
                {
                    File.Delete(tmpFilePath);
                }
                if (Directory.CreateDirectory(tmpFilePath) == null)
                {
                    errorMessage = node.name + ": Unable to create temporary directory: " + tmpFilePath;
                    return -1;
                }
            }
            catch (Exception e)
            {
                errorMessage = node.name + ": Unable to create temporary directory: " + tmpFilePath + "\n" + e.Message;
                return -1;
            }
            string workingFile = Path.Combine(tmpFilePath, Path.GetFileName(nativeFileName));
            // Path.GetFileName drops any folder part of the server-supplied name, and this check
            // refuses what is left unless it resolves to a file directly inside the temp
            // directory. For example ".." combines to "tmp\..", whose full path is the temp
            // directory's parent, so its directory name differs and the name is refused. An empty
            // name fails the same way.
            if (!String.Equals(Path.GetDirectoryName(Path.GetFullPath(workingFile)), Path.GetFullPath(tmpFilePath), StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = node.name + ": Invalid native file name: " + nativeFileName;
                return -1;
            }


            // An obj for every version; sort the versions by identifier:
            string newDocumentHandle = null;

            // Watch for "versions":
            XPathNavigator navigator = propResponse.CreateNavigator();
            XPathExpression xPath = navigator.Compile("descendant::propstat[status='HTTP/1.1 200 OK']/prop/versions/version");
            // Sorting as numbers puts version "10" after "9", where a text sort would put it
            // between "1" and "2". Ascending order makes the first processed version the oldest,
            // and that version creates the destination document.
            xPath.AddSort("videntifier", XmlSortOrder.Ascending, XmlCaseOrder.None, "", XmlDataType.Number);

            bool firstVersion = true;
            Dictionary<string, string> versionProperties = new Dictionary<string, string>();
            // The placeholder is the first version of the new Document; it is deleted once
            // a real version has been added:
            string placeholderHandle = null;
            XPathNodeIterator nodes = navigator.Select(xPath);
            // Without -versions, versionsSeen counts the matches and every one but the last is skipped,
            // so only the highest-numbered version is copied; the break at the end of the loop
            // body stops after it. With no matching versions the loop never runs, no document is
            // created, and the method returns 0 without adding result pairs.
            int versionsSeen = 0;
            foreach (XPathNavigator versionDesc in nodes)
            {
                if (!node.allVersions)
                {
                    versionsSeen++;
                    if (versionsSeen < nodes.Count)
                    {
                        // Ordered by Xpath: skip all but last version
                        continue;
                    }
                }
                // The previous version's file is removed so that each download starts from an
                // absent file.
                if (File.Exists(workingFile))
                {
                    File.Delete(workingFile);
                }

                // Without "-versions" or "-v", only the last version is copied; else every version.
                string sourceHandleVersion = sourceHandle;
                string commentVersion = null;
                string workingHandle = sourceHandle;
                // The version identifier is appended to the source handle, e.g. "Document-9773"
                // with version "3" becomes "Document-9773/3".
                string sourceVers = versionDesc.SelectSingleNode("videntifier").Value;
                sourceHandleVersion += ( "/" + sourceVers );
                workingHandle = sourceHandleVersion;
                // Only the comment lookup uses the translated handle; the download below uses the
                // untranslated sourceHandleVersion.
                TranslateHandle(ref workingHandle);

                // Get comments for this version:
                commentVersion = GetVersionComments(DocuXML, workingHandle, out errorMessage);
                // A null return means the lookup failed and ends the copy. An empty string only
                // means the version has no comment.
                if (commentVersion == null)
                {
                    errorMessage = node.name + ": " + errorMessage;
                    return -1;
                }

                // Download the document version's content:
                if (!node.quiet)
                {
                    WriteTimestamp();
                    WriteLine("Downloading item: " + sourceObjs[0].Title + " (Version " + sourceVers + ")" );
                }

                if (String.IsNullOrEmpty(DocuXML.DoGet(sourceHandleVersion, workingFile, false, out errorMessage)))
                {
                    errorMessage = node.name + ": " + errorMessage;
                    return -1;
                }

                // The first processed version creates the destination document before any content
                // is added. Without -versions, that version is the latest.
                if (firstVersion)
                {
                    firstVersion = false;

                    // Build properites for creation request:
                    string loClass = sourceClass.ToLower(); // For grokking the ClarifyProperties dictionary
                    // Properties of all returned objects are merged. For each key the first
                    // non-empty value in list order is kept, and keys are matched
                    // case-sensitively.
                    foreach (var src in sourceObjs)
                    {
                        // Save all properties for subsequent versions; skip read-only/internal props:
                        foreach (KeyValuePair<string, string> kvp in src.properties)
                        {
                            // 'ExcludedProperties' identifies properties that must not be copied
                            if (!String.IsNullOrEmpty(kvp.Value) && !ExcludedProperties.Contains(kvp.Key))
                            {
                                // ClarifyProperties keys take the form "class.property" in lower
                                // case, e.g. "document.summary". When source and destination are
                                // the same server object, every property passes without this
                                // lookup.
                                string prop = loClass + "." + kvp.Key.ToLower(); // Every object has class and member name
                                                                                 // Copy only properties the destination server knows:
                                if (DocuXML == destServer || destServer.ClarifyProperties.ContainsKey(prop))
                                {
                                    // May have already been saved from earlier figuration:
                                    if (!versionProperties.ContainsKey(kvp.Key))
                                    {
                                        versionProperties.Add(kvp.Key, kvp.Value);
                                    }
                                }
                            }
                        }
                    }

                    // Header for document is derived from "original_file_name":
                    Dictionary<string, string> hdrs = new Dictionary<string, string>(versionProperties);
                    if (hdrs.ContainsKey("original_filename"))
                    {
                        hdrs.Remove("original_filename");
                    }
                    if (!String.IsNullOrEmpty(nativeFileName))
                    {
                        hdrs.Add("original_filename", nativeFileName);
                    }

                    // Set title
                    if (hdrs.ContainsKey("title"))
                    {
                        hdrs.Remove("title");
                    }
                    if (!String.IsNullOrEmpty(sourceObjs[0].Title))
                    {
                        hdrs.Add("title", sourceObjs[0].Title);
                    }

                    // Mark the new item as a placeholder until its first real version is added:
                    if (hdrs.ContainsKey("isPlaceholder"))
                    {
                        hdrs.Remove("isPlaceholder");
                    }
                    hdrs.Add("isPlaceholder", "1");

                    // First version creates the destination document, with an empty file as native content:
                    var placeholderFile = Path.Combine(tmpFilePath, "placeholder.txt");
                    // must have a native file, else DS will error;
                    var file = File.CreateText(placeholderFile);
                    file.Close();
                    try
                    {
                        // A class of "file", in any case, sends no class. Any other class is
                        // passed as spelled in the source handle prefix.
                        var docu = destServer.DoPut(placeholderFile, hdrs, destParentHandle, loClass != "file" ? sourceClass : null, out errorMessage);
                        if (docu == null)
                        {
                            // Report failure; subsequent versions need a taget imto which to POST new revisions
                            errorMessage = node.name + ": " + errorMessage;
                            return -1;
                        }

                        newDocumentHandle = ParseCreatedDocument(docu, out errorMessage);
                        if (newDocumentHandle == null)
                        {
                            errorMessage = node.name + ": " + errorMessage;
                            return -1;
                        }
                        if (!node.quiet)
                        {
                            WriteTimestamp();
                            WriteLine("Uploading placeholder: " + sourceObjs[0].Title);
                        }

                        // The placeholder is the first version of the new document:
                        placeholderHandle = newDocumentHandle + "/1";
                    }
                    catch (Exception e)
                    {
                        errorMessage = node.name + ": " + errorMessage;
                        errorMessage = e.Message;
                        return -1;
                    }
                    File.Delete(placeholderFile);
                }

                // Current or older version:
                if (versionProperties.ContainsKey("file1_comment"))
                {
                    versionProperties.Remove("file1_comment");
                }
                if (!String.IsNullOrEmpty(commentVersion))
                {
                    versionProperties.Add("file1_comment", commentVersion);
                }

                // Upload this version's content as a new version of the destination document:
                try
                {
                    // Same DoPut, only new file and headers:
                    var docu = destServer.DoPut(workingFile, versionProperties, newDocumentHandle, out errorMessage);
                    if (docu == null)
                    {
                        errorMessage = node.name + ": " + errorMessage;
                        return -1;
                    }
                    if (ParseCreatedVersion(docu, out errorMessage) == null)
                    {
                        errorMessage = node.name + ": " + errorMessage;
                        return -1;
                    }

                    if (!node.quiet)
                    {
                        WriteTimestamp();
                        WriteLine("Uploading item: " + sourceObjs[0].Title + " (new version of " + newDocumentHandle + ")");
                    }

                    // Track as handle "pairs"; origin and destination:
                    newCount++;
                    // Each copied version adds two entries, origin then destination, so the list
                    // stays even and every origin is followed by its copy.
                    newHandles.Add(sourceHandleVersion);

                    newCount++;
                    // Destination version labels are counted locally in upload order, starting at
                    // 2 because the placeholder is version 1: three copied versions give "/2", "/3"
                    // and "/4" after the new handle.
                    newHandles.Add(newDocumentHandle + "/" + (iNewHandle+2).ToString());
                    iNewHandle++;
                }
                catch (Exception e)
                {
                    errorMessage = node.name + ": " + e.Message;
                    return -1;
                }

                // This runs only after the first successful version upload, because
                // placeholderHandle is cleared below. isPlaceholder is reset before version 1 is
                // deleted.
                if (!String.IsNullOrEmpty(placeholderHandle))
                {
                    // Remove the 'isPlaceholder' entity for the now-actual version we've cloned from the source item.
                    Dictionary<string, string> hdrs = new Dictionary<string, string> { { "isPlaceholder", "0" } };
                    if (String.IsNullOrEmpty(destServer.DoPropPatch(newDocumentHandle, hdrs, out errorMessage)))
                    {
                        errorMessage = node.name + ": " + errorMessage;
                        SetRegistryForError(node.name);
                        return -1;
                    }

                    // Delete the now unneccessary placeholder - first revision:
                    TranslateHandle(in destServer, ref placeholderHandle); // We know this and the destination juste created are on the same destServer
                    // The result of the delete is not checked, so a failure here does not end the
                    // copy.
                    destServer.DoDelete(placeholderHandle, null, out errorMessage);
                    placeholderHandle = null;
                }

                File.Delete(workingFile);

                if (!node.allVersions)
                {
                    // Abort iteration:
                    break;
                }
            }
            // Safety delete file and directory:
            if (File.Exists(workingFile))
            {
                File.Delete(workingFile);
            }
            // Directory.Delete without the recursive flag throws if anything is left inside, so
            // placeholder.txt and the working file must both be gone by this point.
            if (Directory.Exists(tmpFilePath))
            {
                Directory.Delete(tmpFilePath);
            }

            // Assign to global:
            DSResultCount = newCount;
            DSResultHandle = (string[])newHandles.ToArray(typeof(string));
            errorMessage = null;
            return 0;
        }

        #endregion

    }
}
