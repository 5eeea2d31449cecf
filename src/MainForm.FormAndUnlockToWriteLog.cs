/*
 * Holds the main window's settings tables, its startup and shutdown handling, the output helpers,
 * two tree printers and a block of script commands. Settings come from the current user's registry
 * in the constructor. The ScriptPathname and LogDiagnostic properties together decide when a
 * diagnostic log file beside the script is open, and Write, WriteLine and WriteTimestamp copy
 * their text into that log with a millisecond timestamp. Each command has a Parse method, which
 * reads the rest of the line from the lexer into a CommandNode bound to its Eval method, and that
 * Eval method, run later, first checks isRunning and then does the work, reporting through the
 * output helpers and an error message. TreeFile and TreeMailMessage print a document's version and
 * rendition tree, or a mail message's attachments, either to the results box or to a given
 * StreamWriter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using MsgKit;
using System.Drawing;
using System.Xml;
using System.Text;

namespace DorsaZo
{
    public partial class MainForm : Form
    {
        #region Private Variables

        /// <summary>
        /// When false, EchoCommand prints nothing, so script lines are not copied into the results
        /// before they run.
        /// </summary>
        bool EchoEnabled = true;

        // Validation Arrays
        private readonly List<String> ValidParams = new List<String>() {  "auth",
                                                   "cacheexpireminutes",
                                                   "capability",
                                                   "downloadclashprompt",
                                                   "error",
                                                   "extend_uploadclashprompt",
                                                   "handle",
                                                   "handlelist",
                                                   "getname",
                                                   "hostname",
                                                   "ipaddr",
                                                   "localtime",
                                                   "pctime",
                                                   "port",
                                                   "proxy",
                                                   "server",
                                                   "serverreadonly",
                                                   "status",
                                                   "time",
                                                   "timeoffset",
                                                   "txpacket",
                                                   "txtimeout",
                                                   "uploadasnewdoc",
                                                   "uploadclashprompt",
                                                   "userid",
                                                   "username",
                                                   "version",
                                                   "xml" };

        private int ParamCacheExpireMinutes = 5;

        //Attribute-Name Mapping Dictionaries:
        private readonly Dictionary<String, String> MapToDS = new Dictionary<String, String>()
        { { "title", "displayname" }, { "n_items", "memberlength" },
          { "create_date", "creationdate" }, { "modified_date", "getlastmodified" },
          { "size", "getcontentlength" }
        };

        /// <summary>
        /// The exact inverse of MapToDS: every pair is reversed, so a name mapped one way and back
        /// comes out unchanged, e.g. "size" becomes "getcontentlength" and then "size" again. A
        /// pair added to one dictionary without its reverse in the other breaks that round trip.
        /// </summary>
        private readonly Dictionary<String, String> MapFromDS = new Dictionary<String, String>()
        { { "displayname", "title" }, { "memberlength", "n_items" },
          { "creationdate", "create_date" }, { "getlastmodified", "modified_date" },
          { "getcontentlength", "size" }
        };

        // Read Registry:
        private readonly String RegistryRootUser = @"Software\Obrefen\DocuShare Client\DsAxess\User";
        /// <summary>
        /// Sibling of the user key above; the console entries below name values under it that
        /// describe the last command and its outcome, as their descriptions say.
        /// </summary>
        private readonly String RegistryRootConsole = @"Software\Obrefen\DocuShare Client\DsAxess\Console";
        /// <summary>
        /// The MRU list and window keys sit under the same key the constructor opens for its own
        /// settings.
        /// </summary>
        private readonly String RegistryMRU = @"Software\RalraVio\DorsaZo\MRU_List";
        private readonly String RegistryWindow = @"Software\RalraVio\DorsaZo\Window";

        /// <summary>
        /// Maps a setting name to a value under the user key. The part before the colon matches the
        /// registry kinds REG_SZ (text) and REG_DWORD (number), as the example descriptions show,
        /// and the part after it is the value name.
        /// </summary>
        private readonly Dictionary<String, String> UserRegistryEntries = new Dictionary<String , String>()
        { //Registry.CurrentUser\Software\Obrefen\DocuShare Client\DsAxess\User
          // For Item Name:                                For Description:
          { "server",   "SZ:LastServerURL" }, //        (Last server URL)
          { "username", "SZ:LastUserName" }, //          (User ID e.g., “Administrator”)
          { "proxy",    "SZ:Proxy" }, //                 (Proxy e.g., “NA”) 
          { "url",      "SZ:URL" }, //                   (URL) 
          { "getname",  "DW:GetNameOption" } //          (Get Name Option e.g., “True”)
        };

        /// <summary>
        /// Same form as the user entries, for values under the console key; the descriptions give
        /// the codes each value holds, such as type 2 for a collection.
        /// </summary>
        private readonly Dictionary<String, String> ConsoleRegistryEntries = new Dictionary<String, String>()
        { //Registry.CurrentUser\Software\Obrefen\DocuShare Client\DsAxess\Console
          // For Item Name:                                For Description
          { "command",   "SZ:DSCommand" }, //            (DocuShare KeyedCommand e.g., “login”)
          { "error",     "DW:DSError" }, //               (DocuShare Error code 0, 1, 2, ...)
          { "handle",    "DW:DSHandle" }, //              (DocuShare integer handle from last call)
          { "object",    "SZ:DSObject" }, //              (DocuShare full string handle 0-nnnn/Ver-(nnn) from last call)
          { "status",    "DW:DSStatus" }, //              (DocuShare code 0, 1, 2, ...)
          { "type",      "DW:DSType" }, //                (0.Success, 1.Document, 2.Collection, 3.Repeatable)
          { "paramname", "SZ:ParamName" }, //             (User-specified parameter name, as in DSGetUserParam)
          { "paramvalue", "SZ:ParamValue" } //            (User-specified parameter value, as in DSGetUserParam)
        };

        // Variable Store
        private Dictionary<string, object> UserVariables = new Dictionary<string, object>();

        #endregion

        #region Constructor
        /// <summary>
        /// Reads optional settings from the current user's DorsaZo key once the controls exist. A
        /// missing key or value leaves the matching field untouched, so its existing default stays
        /// in force.
        /// </summary>
        public MainForm()
        {
            // Must run first: the LogDiagnostic setter below can enable
            // OpenDiagLogToolStripMenuItem, which is created here.
            InitializeComponent();

            // Get registry settings

            using (RegistryKey MyKey = Registry.CurrentUser.OpenSubKey(@"Software\RalraVio\DorsaZo"))
            {
                // OpenSubKey returns null when the key does not exist, so on a machine without it
                // all three settings are skipped.
                if (!(MyKey is null))
                {
                    Object Value = MyKey.GetValue("ClearResultBeforeRunning");
                    string ValueAsString; 

                    if (Value != null)
                    {
                        // Compared after ToLower, so "1", "true" and "yes" in any letter case mean
                        // true, and any other text means false. A number (DWORD) compares as its
                        // digits, so 1 means true.
                        ValueAsString = Value.ToString().ToLower();

                        switch (ValueAsString)
                        {
                            case "1":
                            case "true":
                            case "yes":
                                ClearResultBeforeRunning = true;
                                break;
                            default:
                                ClearResultBeforeRunning = false;
                                break;
                        }
                    }

                    // Same rule as above: "1", "true" or "yes" in any letter case turns it on, and
                    // any other value turns it off.
                    Value = MyKey.GetValue("LogDiagnostic");
                    if (Value != null)
                    {
                        ValueAsString = Value.ToString().ToLower();

                        switch (ValueAsString)
                        {
                            case "1":
                            case "true":
                            case "yes":
                                // Goes through the property setter. No log file opens here unless
                                // a script path is already set; otherwise it opens when the
                                // script gets one.
                                LogDiagnostic = true;
                                break;
                            default:
                                LogDiagnostic = false;
                                break;
                        }
                    }

                    // Copied as text with no check; a value of any registry kind becomes its
                    // ToString form.
                    Value = MyKey.GetValue("BrowserCommand");
                    if (Value != null)
                    {
                        DorsaZo.BrowserCommand = Value.ToString();
                    }
                }
            }
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// Changing the script path moves the diagnostic log. Any open log is flushed and closed
        /// first, then, if logging is on and the path is not null, a new log is opened beside the
        /// new script.
        /// </summary>
        internal String ScriptPathname
        {
            get { return _ScriptPathname; }
            set
            {
                // Closing before opening matters when old and new paths map to the same .diag.log,
                // because a StreamWriter opened for writing does not share write access, so a
                // second one on that file would fail.
                if (!(diagnosticStream is null))
                {
                    diagnosticStream.Flush();
                    diagnosticStream.Close();
                    diagnosticStream.Dispose();
                    diagnosticStream = null;

                    // DocuXML is handed the same writer, so it is cleared here as well, keeping it
                    // from holding the closed one.
                    if (!(DocuXML is null))
                        DocuXML.DiagnosticStream = null;

                    OpenDiagLogToolStripMenuItem.Enabled = false;
                }

                // With logging off, or a null path, the old log stays closed and no new one opens.
                if (_LogDiagnostic && !(value is null))
                {
                    try
                    {
                        // The log name is the script path with its extension swapped, e.g.
                        // C:\Jobs\run.txt gives C:\Jobs\run.diag.log; it opens for appending in
                        // UTF-16, so entries from earlier runs stay.
                        diagnosticStream = new StreamWriter(Path.ChangeExtension(value, ".diag.log"), true, Encoding.Unicode);

                        // Giving DocuXML the same writer puts its diagnostics in the same file as
                        // this form's output lines.
                        if (!(DocuXML is null))
                            DocuXML.DiagnosticStream = diagnosticStream;

                        OpenDiagLogToolStripMenuItem.Enabled = true;
                    }
                    catch (Exception)
                    {}
                }

                // Stored last and whatever the log outcome: a log that cannot be opened leaves
                // diagnosticStream null and the menu item disabled, but the new path still takes
                // effect.
                _ScriptPathname = value; 
            }
        }

        /// <summary>
        /// With a script path, _LogDiagnostic changes only when a log is actually closed or
        /// successfully opened; turning logging on when the file cannot be opened leaves it as it
        /// was. With no path yet the setting is kept, and the log opens once the script has a path.
        /// </summary>
        internal Boolean LogDiagnostic
        {
            get { return _LogDiagnostic; }
            set
            {
                // Turning logging off flushes, closes and detaches the writer in the same order as
                // the ScriptPathname setter, and disables the menu item that opens the log.
                if (!(diagnosticStream is null) && !value)
                {
                    diagnosticStream.Flush();
                    diagnosticStream.Close();
                    diagnosticStream.Dispose();
                    diagnosticStream = null;

                    if (!(DocuXML is null))
                        DocuXML.DiagnosticStream = null;

                    OpenDiagLogToolStripMenuItem.Enabled = false;
                    _LogDiagnostic = value;
                }

                // Opening uses the stored script path, e.g. with run.txt set, turning logging on
                // appends to run.diag.log; a failure to open is swallowed and the flag is left as
                // it was.
                if (value && !String.IsNullOrEmpty(_ScriptPathname))
                {
                    try
                    {
                        diagnosticStream = new StreamWriter(Path.ChangeExtension(_ScriptPathname, ".diag.log"), true, Encoding.Unicode);

                        if (!(DocuXML is null))
                            DocuXML.DiagnosticStream = diagnosticStream;

                        OpenDiagLogToolStripMenuItem.Enabled = true;
                        _LogDiagnostic = value;
                    }
                    catch (Exception)
                    { }
                }
                else if (String.IsNullOrEmpty(_ScriptPathname))
                    _LogDiagnostic = value;
            }
        }

        #endregion Properties

        #region User Interaction
        /// <summary>
        /// Appends text with no newline to the results box. Every call also writes a whole
        /// timestamped line to the diagnostic log, so a sentence built from several calls is split
        /// there: Write("Deleting item: ") then WriteLine(handle) give two log lines. Null or empty
        /// text is dropped from both.
        /// </summary>
        private void Write(String message)
        {
            if (String.IsNullOrEmpty(message))
                return;

            TextResult.AppendText(message);

            // Diagnostic log
            if (!(diagnosticStream is null))
            {
                diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                diagnosticStream.WriteLine(message);
                // Flushing after each entry keeps the log complete up to the last line written if
                // the program stops abruptly.
                diagnosticStream.Flush();
            }
        }

        /// <summary>
        /// Prints the wall-clock time to the second with a trailing space, e.g. "14:05:09 ", ahead
        /// of a message on the same results line. The log entry gets its own millisecond stamp in
        /// front, e.g. "14:05:09.123 14:05:09 ".
        /// </summary>
        private void WriteTimestamp()
        {
            String message = DateTime.Now.ToString("HH:mm:ss ");

            // Log for user
            TextResult.AppendText(message);

            // Diagnostic log
            if (!(diagnosticStream is null))
            {
                diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                diagnosticStream.WriteLine(message);
                diagnosticStream.Flush();
            }
        }

        /// <summary>
        /// Null or empty text still ends the line, by handing over to the parameterless overload.
        /// </summary>
        private void WriteLine(String message)
        {
            if (String.IsNullOrEmpty(message))
            {
                WriteLine();    // So that if there is no message, we can avoid the recursion
            }
            else
            {
                // Log for user
                TextResult.AppendText(message);
                // The color in force before the newline is put back after it, so text after a red
                // line from ErrorMode(true) stays red until ErrorMode(false).
                Color theColor = TextResult.SelectionColor;  // The current color
                TextResult.AppendText(Environment.NewLine);     // Should revert color to default
                TextResult.SelectionColor = theColor;

                // Diagnostic log
                if (!(diagnosticStream is null))
                {
                    diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                    diagnosticStream.WriteLine(message);
                    diagnosticStream.Flush();
                }
            }
        }

        /// <summary>
        /// Writes a bare newline to the results, and a log line holding only its timestamp.
        /// </summary>
        private void WriteLine()
        {
            // Log for user
            TextResult.AppendText(Environment.NewLine);     // Newline

            // Diagnostic log
            if (!(diagnosticStream is null))
            {
                diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                diagnosticStream.WriteLine();
                diagnosticStream.Flush();
            }
        }

        /// <summary>
        /// Sets the color used by the next appended text: red for errors, otherwise the box's
        /// normal ForeColor. Text already shown keeps its color, so a call with true must be
        /// followed by one with false to end the red.
        /// </summary>
        private void ErrorMode(bool enabled)
        {
            if (enabled)
            {
                TextResult.SelectionColor = Color.Red;
            }
            else
            {
                TextResult.SelectionColor = TextResult.ForeColor;
            }
        }
        /// <summary>
        /// Copies the script line a command came from into the results before it runs, unless echo
        /// is off or the node is marked suppressed.
        /// </summary>
        private void EchoCommand(CommandNode node)
        {
            if (!EchoEnabled || node.suppressed) 
                return;

            // lineNumber counts from 1 while GetFirstCharIndexFromLine counts from 0, hence the
            // minus one: lineNumber 3 asks for line index 2. The line then ends at the next
            // Environment.NewLine, or at the end of the text for the last line.
            int lineStart = TextScript.GetFirstCharIndexFromLine(node.lineNumber - 1);
            int lineEnd = TextScript.Text.IndexOf(Environment.NewLine, lineStart);
            if (lineEnd < 0)
                lineEnd = TextScript.Text.Length;
            WriteLine(TextScript.Text.Substring(lineStart, lineEnd - lineStart));

            // DoEvents lets the form repaint so the echoed line is visible before the command
            // itself runs, and it also handles any pending input, so a click can be processed here
            // mid-run.
            Application.DoEvents();
        }
        #endregion User Interaction

        #region MainForm Events
        /// <summary>
        /// Handler when the MainForm is loaded.  This is where things should be Initialized 
        /// that require the Handle of the form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Window placement is restored first, from the state SaveWindow stores when the form
            // closes.
            RestoreWindow();

            CleanupPropertiesFiles();

            // The Recent menu is rebuilt from the list saved in the registry.
            LoadMRU();

            // Status line for connection and current directory.
            ToolStripCollection.Text = "(not connected)";
            ToolStripDirectory.Text = Directory.GetCurrentDirectory();

            // ScriptPathname can already hold a path before the form loads; openEdit or openRun
            // loads that script, and openRun also runs it.
            if (!String.IsNullOrEmpty(ScriptPathname))
            {
                if (openEdit || openRun)
                    LoadFile(ScriptPathname);

                if (openRun)
                {
                    // The run handler is called directly with a fresh EventArgs, as a menu click
                    // would; Application.Exit follows as soon as it returns, and the log line
                    // before it records that exit.
                    MenuRunStop_Click(MenuRunStop, new System.EventArgs());
                    if (!(diagnosticStream is null))
                    {
                        diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                        diagnosticStream.WriteLine("Calling Application.Exit() from MainForm_Load()");
                        diagnosticStream.Flush();
                    }
                    Application.Exit();
                }
            }
        }
        /// <summary>
        /// Rebuilds the Recent menu from the saved list, one item per path, all sharing
        /// RecentFile_Click; a null or empty list leaves the menu disabled.
        /// </summary>
        private void LoadMRU()
        {
            List<String> fileNameList = GetRegistryMRU();

            RecentToolStripMenuItem.DropDownItems.Clear();

            if (fileNameList != null && fileNameList.Count > 0)
            {
                // Loop through the file names and create the sub-menu items
                for (int i = 0; i < fileNameList.Count; i++)
                {
                    ToolStripItem item = new ToolStripMenuItem(fileNameList[i], null, new EventHandler(RecentFile_Click));
                    RecentToolStripMenuItem.DropDownItems.Add(item);
                }

                RecentToolStripMenuItem.Enabled = true;
            }
            else
                RecentToolStripMenuItem.Enabled = false;
        }
        /// <summary>
        /// Moves a path to the top of the Recent menu and saves the list. Example: with a, b, c
        /// shown, adding b gives b, a, c; adding a tenth distinct path drops the oldest, since at
        /// most nine are kept. Matching is exact and case-sensitive, so two spellings of one path
        /// are both kept.
        /// </summary>
        private void AddToMRU(String entry)
        {
            //Get current items
            List<String> fileNameList = new List<String>(RecentToolStripMenuItem.DropDownItems.Count);
            // A list built with a capacity argument has exactly that Capacity, so this loop copies
            // every item now in the menu.
            if (fileNameList.Capacity > 0)
            {
                for (int i = 0; i < fileNameList.Capacity; i++)
                {
                    ToolStripMenuItem item = (ToolStripMenuItem)RecentToolStripMenuItem.DropDownItems[i];
                    fileNameList.Add(item.Text);
                }
            }

            // Insert new entry at front
            if (fileNameList.Contains(entry))
                fileNameList.Remove(entry);

            fileNameList.Insert(0, entry);

            // Trim to 9 if necessary
            while (fileNameList.Count > 9)
                fileNameList.RemoveAt(fileNameList.Count - 1);

            // The menu is rebuilt from the list rather than reordered, and the registry is written
            // even when the order has not changed.
            RecentToolStripMenuItem.DropDownItems.Clear();

            if (fileNameList.Count > 0)
            {
                // Loop through the file names and create the sub-menu items
                for (int i = 0; i < fileNameList.Count; i++)
                {
                    ToolStripItem item = new ToolStripMenuItem(fileNameList[i], null, new EventHandler(RecentFile_Click));
                    RecentToolStripMenuItem.DropDownItems.Add(item);
                }

                RecentToolStripMenuItem.Enabled = true;
            }
            else
                RecentToolStripMenuItem.Enabled = false;

            // Save changes
            SetRegistryMRU(fileNameList);
        }

        /// <summary>
        /// The clicked item's text is the path itself. A script with unsaved changes prompts first,
        /// and Cancel keeps the current script and loads nothing.
        /// </summary>
        private void RecentFile_Click(Object sender, EventArgs e)
        {
            String theFile = ((ToolStripMenuItem)sender).Text;
            if (scriptIsDirty)
                if (AskToSave() == DialogResult.Cancel)
                    return;
            LoadFile(theFile);
        }

        /// <summary>
        /// Handler for asking user to save text contents if dirty
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel keeps the form open and also skips SaveWindow, so the window state is stored
            // only when the close goes ahead.
            if (scriptIsDirty)
                if (AskToSave() == DialogResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

            SaveWindow();
        }

        #endregion MainForm Events

        #region Command Validation and Parsing

        /// <summary>
        /// Goal is to get to the top of the Document tree.  User can select a specific version.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="SW"></param>
        /// <returns></returns>
        int TreeFile(CommandNode node, StreamWriter SW, string docHandle, out string errorMessage)
        {
            // Output goes to SW when one is given, otherwise to the results box; every print below
            // repeats this same choice.
            if (SW != null)
            {
                SW.Write("Document Hierarchy of ");
                SW.Write(docHandle);
                SW.Write(" (");
                SW.Write(DocuXML.DocuShareURL);
                SW.Write(")");
                SW.WriteLine();
                SW.WriteLine();
            }
            else
            {
                Write("Document Hierarchy of ");
                Write(docHandle);
                Write(" (");
                Write(DocuXML.DocuShareURL);
                Write(")");
                WriteLine();
                WriteLine();
            }

            // See if the user requested a specific Version
            int ver = docHandle.IndexOf("/");
            // A handle such as abc/ver-7 asks for one version: the slash is at index 3, so version
            // becomes "ver-7" and docHandle "abc". A slash at index 0 does not split the handle.
            String version = null;
            if (ver > 0)
            {
                version = docHandle.Substring(ver + 1);
                docHandle = docHandle.Substring(0, ver);
            }

            // The property names DoPropFind is asked for, with depth "1"; the comparer makes the
            // set ignore letter case.
            HashSet<String> props = new HashSet<String>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "versions", "document_tree" };

            // On a null result the method returns -1 and errorMessage keeps the reason DoPropFind
            // gave.
            XmlDocument results = DocuXML.DoPropFind(docHandle, props, "1", out errorMessage);

            if (results != null)
            {
                try
                {
                    // Takes the first response whose propstat status is 200 OK. If there is none,
                    // or any later node looked up below is missing, SelectSingleNode returns null
                    // and the next call throws, which the catch turns into -1 with the exception
                    // text.
                    XmlNode result = results.SelectSingleNode("descendant::response[propstat/status='HTTP/1.1 200 OK']").SelectSingleNode("./propstat");
                    XmlNodeList versions = result.SelectNodes("./prop/versions/version");

                    // Normally ./prop/document_tree, but when we request a Mail Message we may get ./prop/mail_message_tree
                    XmlNode documentTree = result.SelectSingleNode("./prop/document_tree");
                    if (documentTree is null)
                        documentTree = result.SelectSingleNode("./prop/mail_message_tree");

                    foreach (XmlNode version_listItem in versions)
                    {
                            // Inner Text of the Version Handle (handle="nnn:r-DOCUMENT-PROFILE-0:ver-nnn-n")
                        String versionHandle = version_listItem.SelectSingleNode("./dsref").Attributes["handle"].InnerText;

                            // Inner Text of the version ID, e.g., "ver-nnn-n"
                        String versionNumber = version_listItem.SelectSingleNode("./videntifier").InnerText;

                            // Inner Text of the version title
                        String versionTitle = version_listItem.SelectSingleNode("./dsref/displayname").InnerText;

                        // With no version requested every version is printed; otherwise only the
                        // one whose identifier matches exactly, so ver-7 does not match VER-7.
                        if (version == null || version.Equals(versionNumber))         // Case sensitive!
                        {
                            if (SW != null)
                            {
                                SW.Write("- ");
                                SW.Write(versionTitle);
                                SW.Write(" (");
                                SW.Write(docHandle);
                                SW.Write("/");
                                SW.Write(versionNumber);
                                SW.WriteLine(")");
                            }
                            else
                            {
                                Write("- ");
                                Write(versionTitle);
                                Write(" (");
                                Write(docHandle);
                                Write("/");
                                Write(versionNumber);
                                WriteLine(")");
                            }

                            // Finds this version's entry in the tree by its handle attribute, two
                            // levels below the tree root; climbing two parents from the dsref
                            // (dsref, then handle) reaches the entry that holds its renditions.
                            string XPath = $"./*/handle/dsref[@handle='{versionHandle}']";

                            XmlNode versionNode = documentTree.SelectSingleNode(XPath).ParentNode.ParentNode;
                            // Plain and preferred renditions are both listed, in document order.
                            XPath = "./*[self::rendition or self::preferred_rendition]";

                            foreach (XmlNode transferable in versionNode.SelectNodes(XPath))
                            {
                                // Inner Text of the Rendition Handle (handle="nnn-11-0")
                                String renditionHandle = transferable.SelectSingleNode("./handle/dsref").Attributes["handle"].InnerText;

                                    // Inner Text of the Rendition Title
                                String renditionTitle = transferable.SelectSingleNode("./handle/dsref/displayname").InnerText;

                                if (SW != null)
                                {
                                    SW.Write("\t+-- ");
                                    SW.Write(renditionTitle);
                                    SW.Write(" (");
                                    SW.Write(renditionHandle);
                                    SW.WriteLine(")");
                                }
                                else
                                {
                                    Write("\t+-- ");
                                    Write(renditionTitle);
                                    Write(" (");
                                    Write(renditionHandle);
                                    WriteLine(")");
                                }

                                XmlNodeList contentElements = transferable.SelectNodes("./content_element");

                                // Content elements are numbered from 1 again for each rendition,
                                // e.g. two files print as ContElem-1 and ContElem-2.
                                int i = 1;
                                foreach (XmlNode contentElement in contentElements)
                                {
                                    if (SW != null)
                                    {
                                        SW.Write("\t\t+-- ");
                                        SW.Write(contentElement.InnerText);
                                        SW.Write(" (ContElem-");
                                        SW.Write(i++);
                                        SW.WriteLine(")");
                                    }
                                    else
                                    {
                                        Write("\t\t+-- ");
                                        Write(contentElement.InnerText);
                                        Write(" (ContElem-");
                                        Write((i++).ToString());
                                        WriteLine(")");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error text already set by DoPropFind is kept and the exception message
                    // added after a comma.
                    if (String.IsNullOrEmpty(errorMessage))
                        errorMessage = ex.Message;
                    else
                        errorMessage = errorMessage + ", " + ex.Message;

                    return -1;
                }
            }
            else
                return -1;

            // Success clears any message DoPropFind may have left.
            errorMessage = null;
            return 0;
        }

        /// <summary>
        /// Goal is to get to the top of a Mail Message.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="SW"></param>
        /// <returns></returns>
        int TreeMailMessage(CommandNode node, StreamWriter SW, string docHandle, out string errorMessage)
        {
            if (SW != null)
            {
                SW.Write("Mail Message Hierarchy of ");
                SW.Write(docHandle);
                SW.Write(" (");
                SW.Write(DocuXML.DocuShareURL);
                SW.Write(")");
                SW.WriteLine();
                SW.WriteLine();
            }
            else
            {
                Write("Mail Message Hierarchy of ");
                Write(docHandle);
                Write(" (");
                Write(DocuXML.DocuShareURL);
                Write(")");
                WriteLine();
                WriteLine();
            }

            // Only the mail tree is asked for; its attachment-document children are the
            // attachments printed below.
            HashSet<String> props = new HashSet<String>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "mail_message_tree" };

            XmlDocument results = DocuXML.DoPropFind(docHandle, props, "1", out errorMessage);

            if (results != null)
            {
                try
                {
                    XmlNode result = results.SelectSingleNode("descendant::response[propstat/status='HTTP/1.1 200 OK']").SelectSingleNode("./propstat");
                    XmlNodeList attachments = result.SelectNodes("./prop/mail_message_tree/attachment-document");
                    foreach (XmlNode attachment in attachments)
                    {
                            // Inner Text of the Attachment Handle (handle="1234-0-0:r-DOCUMENT-0:ver-1234-5")
                        String attachmentHandle = attachment.SelectSingleNode("./handle/dsref").Attributes["handle"].InnerText;

                            // Inner Text of the Attachment title
                        String attachmentTitle = attachment.SelectSingleNode("./handle/dsref/displayname").InnerText;

                        string attachmentType;
                        // This CorrectHandle overload rewrites the handle in place and gives its
                        // type as text, which is printed beside it.
                        CorrectHandle(ref attachmentHandle, out attachmentType);

                        if (SW != null)
                        {
                            SW.Write("- ");
                            SW.Write(attachmentTitle);
                            SW.Write(" (Handle=");
                            SW.Write(attachmentHandle);
                            SW.Write(", Type=");
                            SW.Write(attachmentType);
                            SW.WriteLine(")");
                        }
                        else
                        {
                            Write("- ");
                            Write(attachmentTitle);
                            Write(" (Handle=");
                            Write(attachmentHandle);
                            Write(", Type=");
                            Write(attachmentType);
                            WriteLine(")");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (String.IsNullOrEmpty(errorMessage))
                        errorMessage = ex.Message;
                    else
                        errorMessage = errorMessage + ", " + ex.Message;

                    // Errors combine as in TreeFile: DoPropFind's text first, then the exception
                    // message.
                    return -1;
                }
            }
            else
                return -1;
            errorMessage = null;
            return 0;
        }

        // command: Unlock

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseUnlock(out string errorMessage)
        {
            // The node keeps the command word and its line from the lexer, which EchoCommand and
            // the error texts use; EvalUnlock is bound now and runs later.
            CommandNode node = new CommandNode(TokenType._Unlock, EvalUnlock, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                // A word starting with # ends the command: the rest of the line is consumed as a
                // comment and no later word is read.
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }

                if (string.Equals("-quiet", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-q", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nextWord, "-?"))
                {
                    // Help opens the manual at this command's section and returns null, so parsing
                    // stops with that message and nothing runs.
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    // Any other word starting with a dash is an unknown option; it is tested after
                    // the known options, so it only catches what they do not.
                    errorMessage = $"Syntax error: {node.name}: do not understand option: {nextWord}";
                    return null;
                }
                else
                {
                    // Words are stored raw; variables in them are expanded only at run time by
                    // Substitute.
                    node.args.Add(nextWord);
                }

                nextWord = lex.NextWordOnLine();
            }

            // Exactly one handle is required; none or more than one fails the parse.
            if (node.args.Count == 0)
            {
                errorMessage = $"Syntax error: {node.name}: missing handle value";
                return null;
            }

            if (node.args.Count > 1)
            {
                errorMessage = $"Syntax error: {node.name}: excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Unlocks one document by handle and records it in the DSHandle and DSObject variables.
        /// Returns 0 on success and -1 on any failure, with the reason in errorMessage and the
        /// failure noted through SetRegistryForError.
        /// </summary>
        int EvalUnlock(CommandNode node, out string errorMessage)
        {
            // isRunning false means the run has been stopped, so the command does nothing and
            // reports User abort.
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // With no DocuXML connection there is no session to send the request to.
            if (DocuXML is null)
            {
                errorMessage = "Not logged in";
                SetRegistryForError(node.name);
                return -1;
            }

            // Substitute expands variables in the raw argument before the handle is checked.
            string docHandle = Substitute(node.args[0]).ToString();

            // CorrectHandle returns null on success, rewriting docHandle in place and giving its
            // numeric type; any text it returns is the error.
            errorMessage = CorrectHandle(ref docHandle, out int type);

            if ( errorMessage != null)
            {
                errorMessage = $"{node.name}: {errorMessage}";
                SetRegistryForError(node.name);
                return -1;
            }

            // DoUnlock returns the unlocked handle as text, or null or empty with its reason in
            // errorMessage.
            string unlockHandle = DocuXML.DoUnlock( docHandle, out errorMessage);

            if (!string.IsNullOrEmpty(unlockHandle))
            {
                if (!node.quiet)
                {
                    Write(unlockHandle);
                    WriteLine(" unlocked");
                }
            }
            else
            {
                // On failure the reason is printed to the results as well as returned.
                WriteLine(errorMessage);

                SetRegistryForError(node.name);
                return -1;
            }

            // DSHandle receives the type value from CorrectHandle and DSObject the corrected
            // handle text.
            SetVariable("DSHandle", type);
            SetVariable("DSObject", docHandle);

            // The registry status is cleared only after the unlock and both variables succeed.
            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        // command: UnMapServer

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseUnMapServer(out string errorMessage)
        {
            // Same lexer handling as ParseUnlock, but two values are taken: a name and an account.
            CommandNode node = new CommandNode(TokenType._UnMapServer, EvalUnMapServer, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }

                if (string.Equals("-quiet", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-q", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nextWord, "-?"))
                {
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    errorMessage = $"Syntax error: {node.name}: do not understand option: {nextWord}";
                    return null;
                }
                else
                {
                    // A third word fails at once, before the rest of the line is read.
                    if (node.args.Count < 2)
                        node.args.Add(nextWord);
                    else
                    {
                        errorMessage = $"Syntax error: {node.name}: excess arguments";
                        return null;
                    }
                }
                nextWord = lex.NextWordOnLine();
            }

            if (node.args.Count == 0)
            {
                // Fewer than two words gives a message naming exactly which values are missing.
                errorMessage = $"Syntax error: {node.name}: missing name and account values";
                return null;
            }

            if (node.args.Count == 1)
            {
                errorMessage = $"Syntax error: {node.name}: missing account value";
                return null;
            }

            errorMessage = null;
            return node;
        }
        int EvalUnMapServer(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // Keys are lower-case "name/account", as MAPSERVER and LOGIN write them. Only the name
            // is dropped; a session it pointed at stays logged in.
            string name = Substitute(node.args[0]).ToString();
            string account = Substitute(node.args[1]).ToString();
            // Example: name Prod and account Admin remove the key prod/admin. Remove returns false
            // when no such key exists, which fails the command.
            if (!Contexts.Remove((name + "/" + account).ToLower()))
            {
                errorMessage = $"{node.name}: no context found which matches {name}/{account}";
                SetRegistryForError(node.name);
                return -1;
            }

            if (!node.quiet)
            {
                WriteLine($"Unmapped {name}/{account}");
            }

            SetRegistryClear(node.name);
            errorMessage = null;
            return 0;
        }

        // command: UpdateSchema

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseUpdateSchema(out string errorMessage)
        {
            // Takes no arguments and no -quiet: only a trailing comment or a help request is
            // accepted, and any other word fails the parse.
            CommandNode node = new CommandNode(TokenType._UpdateSchema, EvalUpdateSchema, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }

                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(nextWord, "-?"))
                {
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    errorMessage = $"Syntax error: {node.name}: do not understand option: {nextWord}";
                    return null;
                }
                else
                {
                    errorMessage = $"Syntax error: {node.name}: excess arguments";
                    return null;
                }
            }

            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Asks the connection for the schema through GetSchema; on success nothing is printed and
        /// 0 is returned.
        /// </summary>
        int EvalUpdateSchema(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            if (DocuXML is null)
            {
                errorMessage = "Not logged in";
                return -1;
            }

            var schema = DocuXML.GetSchema( out errorMessage, out int count);

            // A null schema means failure, with GetSchema's reason prefixed by the command name.
            if (schema is null)
            {
                errorMessage = $"{node.name}: {errorMessage}";
                return -1;
            }

            return 0;
        }

        // command: WebLogin

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseWebLogin(out string errorMessage)
        {
            CommandNode node = new CommandNode(TokenType._WebLogin, EvalWebLogin, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }
                // -method= is refused with its own message before the general option checks; the
                // match is case-sensitive, so -METHOD= falls through to the unknown-option branch.
                if (nextWord.StartsWith("-method="))
                {
                    errorMessage = $"Syntax error: {node.name}: Option not supported: {nextWord}";
                    return null;
                }
                else
                if (string.Equals("-quiet", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-q", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nextWord, "-?"))
                {
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    errorMessage = $"Syntax error: {node.name}: Do not understand option {nextWord}";
                    return null;
                }
                else
                {
                    node.args.Add(nextWord);
                }

                nextWord = lex.NextWordOnLine();
            }

            // Exactly four words are needed, in order web user, web password, server user and
            // server password; each shortfall names the values still missing.
            if (node.args.Count == 0)
            {
                errorMessage = $"Syntax error: {node.name}: missing webUser, webPassword, DocuShareUser, and DocuSharePassword values";
                return null;
            }
            
            if (node.args.Count == 1)
            {
                errorMessage = $"Syntax error: {node.name}: missing webPassword, DocuShareUser, and DocuSharePassword values";
                return null;
            }
            
            if (node.args.Count == 2)
            {
                errorMessage = $"Syntax error: {node.name}: missing DocuShareUser and DocuSharePassword values";
                return null;
            }
            
            if (node.args.Count == 3)
            {
                errorMessage = $"Syntax error: {node.name}: missing DocuSharePassword value";
                return null;
            }

            if (node.args.Count > 4)
            {
                errorMessage = $"Syntax error: {node.name}: excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Logs in behind a web authentication layer and returns LoginContext's result: 0 or -1,
        /// with its error text.
        /// </summary>
        int EvalWebLogin(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            // The server URL is the stored "server" setting (LOGIN's default); there is no dialog.
            string url = GetRegistryStr("server");
            // An unset or empty stored URL fails before any connection object is made.
            if (string.IsNullOrEmpty(url))
            {
                errorMessage = $"{node.name}: server URL is not set";
                SetRegistryForError(node.name);
                return -1;
            }

            // The web credentials answer the HTTP authentication in front of the server, on every
            // request of this session. The rest is LOGIN with the default domain.
            var context = new ObrefenHttpXML
            {
                WebCredentials = new System.Net.NetworkCredential(Substitute(node.args[0]).ToString(), Substitute(node.args[1]).ToString())
            };
            // Arguments 2 and 3 are the server user and password; like the web credentials, each
            // is expanded by Substitute only now, at run time.
            return LoginContext(node, context, url, Substitute(node.args[2]).ToString(), Substitute(node.args[3]).ToString(), "DocuShare", out errorMessage);
        }

        // command: WriteLog

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseWriteLog(out string errorMessage)
        {
            CommandNode node = new CommandNode(TokenType._WriteLog, EvalWriteLog, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }

                // Any of these four spellings sets node.flat, which EvalWriteLog reads to
                // overwrite the file instead of appending to it.
                if (string.Equals("-truncate", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-trunc", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-erase", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-overwrite", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.flat = true;
                }
                else
                if (string.Equals("-quiet", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-q", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nextWord, "-?"))
                {
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    errorMessage = $"Syntax error: {node.name}: do not understand option: {nextWord}";
                    return null;
                }
                else
                {
                    node.args.Add(nextWord);
                }
                nextWord = lex.NextWordOnLine();
            }

            // Exactly one file path is required; none or more than one fails the parse.
            if (node.args.Count == 0)
            {
                errorMessage = $"Syntax error: {node.name}: missing filepath";
                return null;
            }

            if (node.args.Count > 1)
            {
                errorMessage = $"Syntax error: {node.name}: excess arguments";
                return null;
            }

            errorMessage = null;
            return node;
        }
        /// <summary>
        /// Saves the whole results box to a file, appending by default, and returns 0 or -1.
        /// </summary>
        int EvalWriteLog(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }


            // The argument is checked before and after Substitute, since expansion can yield an
            // empty string even when the raw word was not empty.
            string fileName = (string)node.args[0];

            if (string.IsNullOrEmpty(fileName))
            {
                errorMessage = $"{node.name}: filename not specified";
                return -1;
            }

            // Lookup variables in the text
            fileName = Substitute(fileName).ToString();
            if (string.IsNullOrEmpty(fileName))
            {
                errorMessage = $"{node.name}: filename evaluates to empty string";

                return -1;
            }

            try
            {

                // append is !node.flat, so -truncate replaces the file. Encoding.Unicode is UTF-16
                // and writes a byte-order mark only when the file starts empty.
                using (StreamWriter sw = new StreamWriter(fileName, !node.flat, Encoding.Unicode))
                {
                    // Diagnostic log
                    if (!(diagnosticStream is null))
                    {
                        // The diagnostic log brackets the write, so a failure between the two
                        // entries shows which target was being written.
                        diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                        diagnosticStream.WriteLine($"Writing writelog target: {fileName}");
                        diagnosticStream.Flush();
                    }

                    // converts new lines of Textbox control into standard new line(LF) to CRLF new line before appending it to the file
                    sw.Write(TextResult.Text.Replace("\n", "\r\n"));
                    sw.Flush();
                    sw.Close();
                    // Diagnostic log
                    if (!(diagnosticStream is null))
                    {
                        diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
                        diagnosticStream.WriteLine("Closed writelog target");
                        diagnosticStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad path or a locked file, also shows a message box;
                // MessageBox.Show blocks until it is dismissed, so the command returns only after
                // that.
                errorMessage = $"{node.name}: {ex.Message}";
                MessageBox.Show(errorMessage, "WriteLog failure", MessageBoxButtons.OK);
                return -1;
            }

            // Success prints the expanded file name, not the raw argument.
            if (!node.quiet)
            {
                Write("Log written to: ");
                WriteLine(fileName);
            }
            errorMessage = null;
            return 0;
        }

        // command: DeleteUser

        /// <summary>
        /// Parse the tokens from the Lexer into a CommandNode and any associated arguments.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private CommandNode ParseDeleteUser(out string errorMessage)
        {
            // Same lexer handling as ParseUnlock: one user handle, with -quiet and help.
            CommandNode node = new CommandNode(TokenType._DeleteUser, EvalDeleteUser, lex.TokenContents, lex.LineNumber);
            string nextWord = lex.NextWordOnLine();

            while (!String.IsNullOrEmpty(nextWord))
            {
                if (nextWord.StartsWith("#"))
                {
                    lex.RestOfLine();
                    nextWord = null;
                    break;
                }

                if (string.Equals("-quiet", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-q", nextWord, StringComparison.OrdinalIgnoreCase))
                {
                    node.quiet = true;
                }
                else
                if (string.Equals("-help", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("-h", nextWord, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nextWord, "-?"))
                {
                    DorsaZo.OpenManualSection(in node.name);
                    errorMessage = "Parsing stopped by 'help' request";
                    return null;
                }
                else
                if (nextWord.StartsWith("-"))
                {
                    errorMessage = $"Syntax error: {node.name}: do not understand option: {nextWord}";
                    return null;
                }
                else
                {
                    // Only one handle is allowed; a second word fails the parse at once.
                    if (node.args.Count == 0)
                    {
                        node.args.Add(nextWord);
                    }
                    else
                    {
                        errorMessage = $"Syntax error: {node.name}: excess arguments";
                        return null;
                    }
                }
                nextWord = lex.NextWordOnLine();
            }

            if (node.args.Count == 0)
            {
                errorMessage = $"Syntax error: {node.name}: missing user handle";
                return null;
            }

            errorMessage = null;
            return node;
        }

        /// <summary>
        /// Deletes the item a handle refers to and records it in DSHandle and DSObject; returns 0
        /// or -1 with the reason in errorMessage.
        /// </summary>
        int EvalDeleteUser(CommandNode node, out string errorMessage)
        {
            if (!isRunning)
            {
                errorMessage = "User abort";
                return -1;
            }

            if (DocuXML is null)
            {
                errorMessage = "Not logged in";
                return -1;
            }

            // We need the handle
            string handle = Substitute(node.args[0]).ToString();

            // As in EvalUnlock, CorrectHandle returns null on success, rewrites the handle in
            // place and gives its numeric type.
            errorMessage = CorrectHandle(ref handle, out int type);
            if (errorMessage != null)
            {
                errorMessage = $"{node.name}: {errorMessage}";
                SetRegistryForError(node.name);
                return -1;
            }

            if (!node.quiet)
            {
                // The timestamped notice is printed before the server call, so it shows even when
                // the delete then fails.
                WriteTimestamp();
                Write("Deleting item: ");
                WriteLine(handle);
            }

            // Ask the webservice to delete the item that this handle references
            if (String.IsNullOrEmpty(DocuXML.DoDelete(handle, null, out errorMessage)))
            {
                // A null or empty reply from DoDelete means failure; otherwise the reply text is
                // not used, and the handle printed below is the corrected input handle.
                errorMessage = $"{node.name}: {errorMessage}";
                SetRegistryForError(node.name);
                return -1;
            }

            // Same variables as EvalUnlock: the type value goes to DSHandle and the corrected
            // handle text to DSObject.
            SetVariable("DSHandle", type);
            SetVariable("DSObject", handle);

            if (!node.quiet)
            {
                Write("Result handle: ");
                WriteLine(handle);
            }

            errorMessage = null;
            return 0;
        }

        #endregion Command Validation and Parsing
    }
}
