/*
 * Implements a group of script commands: one parser and one evaluator per command word, for a form
 * that runs scripts against a document server reached through DocuXML. Each Parse method reads the
 * rest of the current line from the shared lexer and builds a CommandNode holding the words, the
 * option flags (quiet, regex, linked) and the matching Eval method. When the script runs, each
 * Eval method first checks that the run has not been stopped and, for server commands, that a
 * login exists. It then substitutes variables in the arguments, normalises handles with
 * CorrectHandle and calls the DocuXML server methods. Results are published through the DSHandle
 * and DSObject script variables and the DSResult fields, and each outcome is recorded with
 * SetRegistryClear or SetRegistryForError. CD changes DocuXML.CurrentCollection, and Copy and
 * later CD title lookups search that collection, so an earlier CD changes what later commands
 * match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace DorsaZo
    {
    public partial class MainForm : Form
      {
      /// <summary>
      /// Win32 shell call that finds the executable associated with a file and writes its path into
      /// lpResult; per the Win32 API, a return value above 32 means success.
      /// </summary>
      [DllImport("shell32.dll", EntryPoint = "FindExecutable")]
      private static extern IntPtr FindExecutable(string lpFile, string lpDirectory, [Out] StringBuilder lpResult);

      #region Initialization

      bool ErrorDlgEnabled = false;
      bool EventLogEnabled = false;
      int ParamUploadClashPrompt = 2;
      int ParamDownloadClashPrompt = 2;
      int ParamUploadAsNewDoc = -1;   // Tri-state: -1 => use Upload As New Document
                                      //             0 => use Save As New Version
                                      //             1 => prompt user
      List<string> PreviousProperties = new List<string>();
      Dictionary<string, int> labels = new Dictionary<string, int>();
      CommandNode PendingIf = null;
      /// <summary>
      /// Shared lexer that every Parse method reads from; NextWordOnLine and RestOfLine advance its
      /// position, so parsers must consume their whole line before the next command is parsed.
      /// </summary>
      Lexer lex = null;
      ArrayList ParentHandles = new ArrayList();
      List<CommandNode> commands = null;
      bool ProgressEnabled = false;
      bool PromptEnabled = false;
      bool ResumeOnError = false;
      bool StatusCheck = true;      // Check status of HTTP response
      string _ScriptPathname = null;
      int ErrorCount = 0;

      internal StreamWriter diagnosticStream = null;
      internal bool openEdit;               // launch appropriate editor and leave window open
      internal bool openRun;                // Run Script at startup

      bool scriptIsDirty = false;
      /// <summary>
      /// Every Eval method in this file checks this flag first and returns -1 with "User abort"
      /// when it is false, so clearing it stops a script at the next command it reaches.
      /// </summary>
      bool isRunning = false;


      /// <summary>
      /// Null means no login: server commands here return -1 with "Not logged in" without
      /// contacting anything.
      /// </summary>
      private ObrefenHttpXML DocuXML = null;

      /// <summary>
      /// DSResultCount and DSResultHandle are filled by AddMember and Copy with the number and
      /// handles of the objects acted on; DSResultHandle is set to null when nothing was done.
      /// </summary>
      int DSItemCount;
      string[] DSItemHandle;
      int DSResultCount;
      string[] DSResultHandle;
      int DSSearchHitCount;
      string[] DSSearchHitHandle;
      string DSPath;
      #endregion /* Initialization */

      internal bool ClearResultBeforeRunning = false;

      bool _LogDiagnostic;

      IContainer components;
      MenuStrip MainMenu;
      StatusStrip StatusMain;
      TextBox TextScript;
      RichTextBox TextResult;
      ToolStripStatusLabel ToolStripStatus;
      ToolStripStatusLabel ToolStripURL;
      ToolStripStatusLabel ToolStripStatusOffline;
      ToolStripStatusLabel ToolStripStatusOnline;
      SplitContainer SplitContainer1;
      ToolStripMenuItem MenuFile;
      ToolStripMenuItem MenuFileNew;
      ToolStripMenuItem MenuFileOpen;
      ToolStripMenuItem MenuFileSave;
      ToolStripMenuItem MenuFileSaveAs;
      ToolStripMenuItem MenuFileClose;
      ToolStripMenuItem MenuFileExit;
      ToolStripMenuItem MenuRunStop;
      /// <summary>
      /// Shows the current collection handle; EvalCD sets its text and makes it visible after a
      /// successful change.
      /// </summary>
      ToolStripStatusLabel ToolStripCollection;
      ToolStripStatusLabel ToolStripDirectory;
      ToolStripMenuItem HelpToolStripMenuItem;
      ToolStripMenuItem AboutToolStripMenuItem;
      ToolStripMenuItem RecentToolStripMenuItem;
      ToolStripMenuItem ManualToolStripMenuItem;
      ToolStripMenuItem PreferencesToolStripMenuItem;
      ToolStripMenuItem OpenDiagLogToolStripMenuItem;


      /// <summary>
      /// Args: index 0 is the group handle, indexes 1 and later are the user or group handles to
      /// add. Returns 0 on success or -1 with errorMessage set, stopping at the first handle that
      /// fails; copies made before that failure are not undone, and DSResultCount and
      /// DSResultHandle are then left unchanged.
      /// </summary>
      private int EvalAddMember (CommandNode node, out string errorMessage)
        {
        if (!isRunning)
          {
          errorMessage = "User abort";
          return -1;
          }

        if (DocuXML == null)
          {
          errorMessage = "Not logged in";
          SetRegistryForError (node.name);
          return -1;
          }

        // Group handle
        string groupHandle = Substitute (node.args[0]).ToString();
        int groupHandlenum;
        errorMessage = CorrectHandle (ref groupHandle, out groupHandlenum);
        if (!String.IsNullOrEmpty(errorMessage))
          { errorMessage = node.name + ": " + errorMessage;
          SetRegistryForError(node.name); return -1;
          }

        HashSet<string> memberQuery = new HashSet<string>(StringComparer.OrdinalIgnoreCase){ "handle", "displayname" };

        XmlDocument resultXml = null;
        errorMessage = null;

        try
          {
          // currentOnly "1" returns the group together with its direct members. An exception is
          // handled like a null result, with its message as the error.
          resultXml = DocuXML.DoPropFind (groupHandle, memberQuery, /* currentOnly */ "1", out errorMessage);
          }
        catch (Exception ex)
          { errorMessage = ex.Message; }

        if (resultXml == null)
          {
          SetRegistryForError (node.name);
          WriteLine (errorMessage);
          return -1;
          }

        // ParsePropfind turns the response into one DSObj per returned object; a null list means
        // the response could not be read.
        List<DSObj> dsoList = DocuXML.ParsePropfind (resultXml, out errorMessage);
        if (dsoList == null)
          { errorMessage = node.name + ": " + errorMessage;
          SetRegistryForError(node.name); return -1;
          }

        // Case-insensitive so a member given on the script line in a different letter case still
        // counts as present.
        HashSet<string> currentMembers = new HashSet<string>(dsoList.Count, StringComparer.OrdinalIgnoreCase);
        foreach (DSObj dso in dsoList)
          {
          // The group appears in its own listing; the skip uses an exact comparison against the
          // handle that CorrectHandle already normalised.
          if (dso.Handle == groupHandle)
            continue;

          currentMembers.Add (dso.Handle);
          }

        int added = 0;
        ArrayList AddedHandles = new ArrayList();

        // Example: args G, U1, U2 with U1 already in G: U1 is reported and skipped, one DoCopy
        // runs for U2, and added ends at 1. currentMembers is not updated after a copy, so a
        // handle listed twice that is not yet a member is copied twice.
        for (int i = 1;  i < node.args.Count;  i++)
          {
          string userHandle = Substitute (node.args[i]).ToString();
          errorMessage = CorrectHandle(ref userHandle);
          if (!String.IsNullOrEmpty(errorMessage))
            { errorMessage = node.name + ": " + errorMessage;
            SetRegistryForError(node.name); return -1;
            }

          if (currentMembers.Contains(userHandle))
            {
            if (!node.quiet)
              { WriteTimestamp();
              Write (userHandle);  Write (" is already a member of ");  WriteLine (groupHandle);
              }

            continue;
            }

          if (!node.quiet)
            { WriteTimestamp();
            Write ("Adding ");  Write (userHandle);  Write (" to ");  WriteLine (groupHandle);
            }

          // Membership is created by copying the member's handle into the group; an empty or null
          // path means the server refused it.
          string hrefPath = DocuXML.DoCopy (userHandle, groupHandle, out errorMessage);
          if (String.IsNullOrEmpty(hrefPath))
            { errorMessage = node.name + ": " + errorMessage;
            SetRegistryForError(node.name); return -1;
            }

          added++;
          AddedHandles.Add (userHandle);
          }

        DSResultCount = added;
        if (added > 0)
          {
          DSResultHandle = (string[]) AddedHandles.ToArray (typeof (string));

          // DSHandle takes the group's number from CorrectHandle, not a member's, so later
          // commands can refer to the group just changed.
          SetVariable ("DSHandle", groupHandlenum);
          SetVariable ("DSObject", groupHandle);
          if (!node.quiet)
            { Write (added.ToString());  Write (" members added to result handle: ");
            WriteLine (groupHandle);
            }
          }
        else
         {
         DSResultHandle = null;

         SetVariable ("DSHandle", -1);
         SetVariable ("DSObject", String.Empty);
         }

        // When not quiet, this count line is printed even when added is zero; with added above
        // zero it follows the "members added" line above.
        if (!node.quiet)
          { // Write result 
          Write (added.ToString());  Write (" member(s) added to: ");  WriteLine (groupHandle);
          }

        SetRegistryClear (node.name);
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Arg 0 is a handle, a bare number, a collection title (wildcard or, with -regex, a regular
      /// expression) or "..". Exactly one collection must result; it becomes
      /// DocuXML.CurrentCollection and is published as DSHandle and DSObject.
      /// </summary>
      private int EvalCD (CommandNode node, out string errorMessage)
        {
        if (!isRunning)
          {
          errorMessage = "User abort";
          return -1;
          }

        if (DocuXML == null)
          {
          errorMessage = "Not logged in";
          SetRegistryForError (node.name);
          return -1;
          }

        string title = Substitute (node.args[0]).ToString();

        string handle = title;
        // Bare numbers are taken as collection numbers, so "42" becomes "Collection-42" before it
        // is validated.
        if (OnlyDigits.IsMatch (handle))
            handle = "Collection-" + handle;

        bool toParent = false;
        // ".." starts from the current collection and reads its "parents" property further down;
        // with no current collection there is nothing to climb from.
        if (handle.Equals (".."))
          {
          toParent = true;
          handle = DocuXML.CurrentCollection;
          if (String.IsNullOrEmpty(handle))
            { errorMessage = node.name + ": No current directory; parent (\"..\") undefined";
            SetRegistryForError(node.name); return -1;
            }
          }

        HashSet<string> propQuery = new HashSet<string>(StringComparer.OrdinalIgnoreCase){ "handle", "displayname", "parents" };

        // A word that is a valid handle is looked up on its own (currentOnly "0"). If that lookup
        // fails, or the word is not a handle, the current collection's direct contents are listed
        // instead and the word is matched against their titles.
        errorMessage = CorrectHandle (ref handle);
        XmlDocument propResult;

        if (errorMessage == null)
          {
          string ignoredError;
          propResult = DocuXML.DoPropFind (handle, propQuery, /* currentOnly */ "0", out ignoredError);

          if (propResult == null)
            { /* Assume handle is: 
                A) A title and not a handle
                B) A valid handle, but not in the CWD
              */
            handle = null;
            propResult = DocuXML.DoPropFind (DocuXML.CurrentCollection, propQuery, /* currentOnly */ "1", out ignoredError);
            }
          }
        else
          {
          handle = null;
          propResult = DocuXML.DoPropFind (DocuXML.CurrentCollection, propQuery, /* currentOnly */ "1", out errorMessage);
          }

        List<DSObj> dsoList = DocuXML.ParsePropfind (propResult, out errorMessage);

        // Title search: every object in the current collection except the collection itself is
        // tested, and only matches whose class is a collection class are counted, so a document
        // with the same title is ignored.
        if (handle == null)
          { // Not a handle => either a collection title in the CWD, or a random string to be ignored

          int n = 0;
          if (dsoList != null)
            {
            foreach (DSObj dso in dsoList)
              {
              if (String.IsNullOrEmpty(DocuXML.CurrentCollection) || DocuXML.CurrentCollection != dso.Handle)
                {
                if (node.regex)
                  {
                  // With -regex the title is a regular expression; otherwise WinMatch does the
                  // comparison. Each match overwrites handle, which matters only when n ends at
                  // exactly 1.
                  if (RegexMatch(title, dso.Title))
                    {
                    string s = dso.Handle;
                    string c;
                    int i;
                    CorrectHandle (ref s, out c, out i);

                    if (DocuXML.ClassCollection.Contains(c))
                      {
                      n++;
                      handle = dso.Handle;
                      }
                    }
                  }
                else
                  {
                  if (WinMatch(title, dso.Title))
                    {
                    string s = dso.Handle;
                    string c;
                    int i;
                    CorrectHandle (ref s, out c, out i);

                    if (DocuXML.ClassCollection.Contains(c))
                      {
                      n++;
                      handle = dso.Handle;
                      }
                    }
                  }
    				    }
              }
            }

          if (n == 0)
            { // A collection not found with that title
            errorMessage = node.name + ": Collection not found with title matching \"" + title + "\"";
            SetRegistryForError(node.name); return -1;
            }

          // Example: title "Rep*" matching two sub-collections gives n = 2 and an error rather
          // than a guess between them.
          if (n > 1)
            { // More than one collection with that title
            errorMessage = node.name + ": Multiple collections which match title \"" + title + "\"";
            SetRegistryForError(node.name); return -1;
            }
          }
        else if (toParent)
          {
          dsoList[0].properties.TryGetValue ("parents", out string parents);   // Select tag="DAV:":parents value
          // The parents value is a newline-separated list with one entry per parent; an empty or
          // missing value gives zero entries.
          var parentArray = (parents ?? "").Split (new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
          if (parentArray.Length == 0)
            { errorMessage = "Current directory has no parent (orphan?)";
            SetRegistryForError(node.name); return -1;
            }

          if (parentArray.Length > 1)
            { errorMessage = "Current directory has multiple parents; \"..\" is ambiguous";
            SetRegistryForError(node.name); return -1;
            }

          parents = parentArray[0];
          // Each entry ends with the handle in parentheses: for "Projects (Collection-7)" the text
          // after the last '(' is "Collection-7)", and dropping the last character leaves
          // "Collection-7".
          int idx = parents.LastIndexOf ('(');
          parents = parents.Substring (idx + 1);
          parents = parents.Substring (0, parents.Length - 1);
          handle = parents; 
          }

        // We now have a handle and a matching object
        string handleClass;  int handleNum;
        // All three paths (direct handle, title match, parent) are validated again here, and the
        // class part decides whether the target is a collection.
        errorMessage = CorrectHandle(ref handle, out handleClass, out handleNum);
        if (errorMessage != null)
          { errorMessage = node.name + ": " + errorMessage;
          SetRegistryForError(node.name); return -1;
          }

        if (!DocuXML.ClassCollection.Contains(handleClass))
          { // Match object is not a collection
          errorMessage = String.Concat(node.name, ": Matched object is not a Collection: \"", title, "\" (", handle, ")");
          SetRegistryForError(node.name); return -1;
          }

        // Later CD title searches and Copy lookups list this collection, so commands after this
        // one resolve titles relative to it.
        DocuXML.CurrentCollection = handle;

        SetVariable ("DSHandle", handleNum);
        SetVariable ("DSObject", handle);

        ToolStripCollection.Text = handle;
        ToolStripCollection.Visible = true;

        SetRegistryClear(node.name);
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Succeeds unless the run was stopped; it needs no login and does not touch the registry
      /// state.
      /// </summary>
      private int EvalClearcache (CommandNode node, out string errorMessage)
        {
        if (!isRunning)
          {
          errorMessage = "User abort";
          return -1;
          }

        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Clears the result pane; like Clearcache it needs no login and records no registry outcome.
      /// </summary>
      private int EvalCLS (CommandNode node, out string errorMessage)
        {
        if (!isRunning)
          {
          errorMessage = "User abort";
          return -1;
          }

        TextResult.Clear();
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Arg 0 is a document handle or a title pattern, arg 1 the destination collection handle. A
      /// handle copies at most one object; a title copies every match in the current collection.
      /// The first failed copy stops the command, leaving earlier copies in place.
      /// </summary>
      private int EvalCopy (CommandNode node, out string errorMessage)
        {
        if (!isRunning)
          {
          errorMessage = "User abort";
          return -1;
          }

        if (DocuXML == null)
          {
          errorMessage = "Not logged in";
          SetRegistryForError(node.name);
          return -1;
          }

        string title = Substitute (node.args[0]).ToString();
        string targetDir = Substitute (node.args[1]).ToString();
        XmlDocument propResult;
        HashSet<string> propQuery = new HashSet<string>(StringComparer.OrdinalIgnoreCase){ "handle", "displayname", "document", "getcontentlength" };

        string tempHandle = title;
        errorMessage = CorrectHandle(ref tempHandle);
        // A word that passes as a handle is tried directly first; if that lookup fails it falls
        // back to a title search in the current collection, so an unknown handle-like word can
        // still match a title.
        if (errorMessage == null)
          {
          string ignoredError;
          propResult = DocuXML.DoPropFind (tempHandle, propQuery, /* currentOnly */ "0", out ignoredError);
          if (propResult == null)
            {
            tempHandle = null;
            propResult = DocuXML.DoPropFind (DocuXML.CurrentCollection, propQuery, /* currentOnly */ "1", out errorMessage);
            if (propResult == null)
              { errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
              SetRegistryForError(node.name); return -1;
              }
            }
          }
        else
          { // Assume handle is may be a title, especially if it contains non-handle characters (spaces)!
          tempHandle = null;
          propResult = DocuXML.DoPropFind (DocuXML.CurrentCollection, propQuery, /* currentOnly */ "1", out errorMessage);
          if (propResult == null)
            { errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
            SetRegistryForError(node.name); return -1;
            }
          }

        int handlenum;
        // The destination must be a handle; titles are not resolved here, and the message names
        // the destination text instead of the CorrectHandle error.
        errorMessage = CorrectHandle(ref targetDir, out handlenum);
        if (errorMessage != null)
          { errorMessage = node.name + ": Destination is not a handle: " + targetDir;
          SetRegistryForError(node.name); return -1;
          }


        List<DSObj> dsoList = new List<DSObj>();
        List<DSObj> parsedDSO = DocuXML.ParsePropfind (propResult, out errorMessage);
        if (parsedDSO != null)
          {
          // Direct-handle case: the first returned object that is not the current collection is
          // taken, and the break limits it to one. If the handle given is the current collection
          // itself, nothing is kept and the command reports "not found".
          if (tempHandle != null)
            {
            foreach (DSObj dso in parsedDSO)
              { // Exclude CWD collection from possible match
              if (String.IsNullOrEmpty(DocuXML.CurrentCollection) || DocuXML.CurrentCollection != dso.Handle)
                {
                dsoList.Add (dso);
                break;
                }
              }
            }
          else
            {
            // First result will be the CWD. Test shows this may not be in proper place, so make more general
            foreach (DSObj dso in parsedDSO)
              { // Exclude CWD collection from possible match
              if (String.IsNullOrEmpty(DocuXML.CurrentCollection) || DocuXML.CurrentCollection != dso.Handle)
                {
                // Unlike CD, every title match is kept, so one Copy can copy several documents.
                if (node.regex)
                  {
                  if (RegexMatch(title, dso.Title))
                    dsoList.Add (dso);
                  }
                else
                  {
                  if (WinMatch(title, dso.Title))
                    dsoList.Add (dso);
                  }
                }
              }
            }
          }

        if (dsoList.Count == 0)
          { errorMessage = node.name + ": Document not found with title \"" + title + "\"";
          SetRegistryForError(node.name); return -1;
          }

        int copied = 0;
        ArrayList copiedHandles = new ArrayList();
        string targetPath;

        foreach (DSObj dso in dsoList)
          {
          if (!node.quiet)
            { WriteTimestamp();
            Write ("Copying item: ");  Write (dso.Handle);  Write (" to ");  WriteLine (targetDir);
            }

          // On failure errorMessage is the DoCopy text as is, without the command-name prefix the
          // other errors carry.
          targetPath = DocuXML.DoCopy (dso.Handle, targetDir, out errorMessage);
          if (String.IsNullOrEmpty(targetPath))
            {
            SetRegistryForError(node.name); return -1;
            }

          copied++;
          copiedHandles.Add (dso.Handle);
          }

        DSResultCount = copied;
        if (copied > 0)
          {
          DSResultHandle = (string[]) copiedHandles.ToArray (typeof (string));

          // DSHandle and DSObject point at the destination collection, while DSResultHandle holds
          // the handles of the copied items.
          SetVariable ("DSHandle", handlenum);
          SetVariable ("DSObject", targetDir);
          if (!node.quiet)
            { Write ("Result handle: ");  WriteLine (targetDir);
            }
          }
        else
         {
         DSResultHandle = null;

         SetVariable ("DSHandle", -1);
         SetVariable ("DSObject", String.Empty);
         }

        if (!node.quiet)
          { // Write result 
          Write (copied.ToString());  Write (" file(s) copied to: ");  WriteLine (targetDir);
          }

        SetRegistryClear(node.name);
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Arg 0 is the group's display name; later args are prop=value pairs. Each property name is
      /// mapped, checked and translated to a server property name before one DoCreateGroup call;
      /// the new group's handle becomes DSHandle and DSObject.
      /// </summary>
      private int EvalCreateGroup (CommandNode node, out string errorMessage)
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

        string name = Substitute (node.args[0]).ToString();
        string result;

        Dictionary<string, string> PropertyList = new Dictionary<string, string> { ["displayname"] = name };

        for (int i = 1;  i < node.args.Count;  i++)
          {
          // Splitting into at most two parts keeps any later '=' in the value: "note=a=b" gives
          // property "note" and value "a=b". ParseCreateGroup rejects pairs without '=', so
          // assignment[1] exists here.
          string[] assignment = ((string) node.args[i]).Split (new char[] { '=' }, 2);
          string prop = assignment[0].ToLower();
          // MapToDS turns script aliases into server names; only the value, not the property name,
          // goes through Substitute.
          if (MapToDS.ContainsKey (prop))
            prop = MapToDS[prop];

          // Properties are looked up under a "group." prefix in lower case; ClarifyProperties both
          // checks that the name is known and gives the name sent to the server.
          string docuprop = "group." + prop.ToLower();
          if (!DocuXML.ClarifyProperties.ContainsKey (docuprop))
            { errorMessage = node.name + ": Not a recognized property: Group." + assignment[0];
            SetRegistryForError(node.name); return -1;
            }

          string value = Substitute (assignment[1]).ToString();

          if (DocuXML.PropertyFormat.ContainsKey (docuprop))
            {
            string format = DocuXML.PropertyFormat[docuprop];
            // Date-typed properties are parsed and rewritten in UTC in the server's expected
            // layout; a value that does not parse is sent unchanged.
            if (format == "iso8601")
              {
              DateTime parsedValue;
              if (DateTime.TryParse (value, out parsedValue))
                value = parsedValue.ToUniversalTime().ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
              }
            else if (format == "rfc1123")
              {
              DateTime parsedValue;
              if (DateTime.TryParse (value, out parsedValue))
                value = parsedValue.ToUniversalTime().ToString ("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
              }
            }

          // The same property given twice, or the display name given as a property, fails the
          // command.
          if (PropertyList.ContainsKey (DocuXML.ClarifyProperties[docuprop]))
            { errorMessage = node.name + ": " + assignment[0] + " property given more than once";
            SetRegistryForError(node.name); return -1;
            }
          PropertyList.Add (DocuXML.ClarifyProperties[docuprop], value);
          }

        // An empty or null handle means creation failed; on success CorrectHandle normalises the
        // returned handle and supplies its number.
        result = DocuXML.DoCreateGroup (PropertyList, out errorMessage);
        if (String.IsNullOrEmpty(result))
          { 
          errorMessage = "CreateGroup: " + errorMessage; 
          SetRegistryForError(node.name); return -1;
          }

        int handleIndex;
        CorrectHandle (ref result, out handleIndex);

        SetVariable ("DSHandle", handleIndex);
        SetVariable ("DSObject", result);
        if (!node.quiet)
          { Write ("Result handle: ");  WriteLine (result);
          }

        SetRegistryClear(node.name);
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Arg 0 is the user name, arg 1 the password, and later args are prop=value pairs handled as
      /// in EvalCreateGroup but under the "user." prefix. DSResult fields are not changed by this
      /// command.
      /// </summary>
      private int EvalCreateUser (CommandNode node, out string errorMessage)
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

        string username = Substitute (node.args[0]).ToString();
        string password = Substitute (node.args[1]).ToString();
        string result;

        // The user name and password occupy their own keys from the start, so the duplicate check
        // below also rejects a property that maps to either of them.
        Dictionary<string, string> PropertyList = new Dictionary<string, string> { ["username"] = username, ["password"] = password };

        for (int i = 2;  i < node.args.Count;  i++)
          {
          string[] assignment = ((string) node.args[i]).Split (new char[] { '=' }, 2);
          string prop = assignment[0].ToLower();
          if (MapToDS.ContainsKey (prop))
            prop = MapToDS[prop];

          string docuprop = "user." + prop.ToLower();
          if (!DocuXML.ClarifyProperties.ContainsKey (docuprop))
            { errorMessage = node.name + ": Not a recognized property: User." + assignment[0];
            SetRegistryForError(node.name); return -1;
            }

          string value = Substitute (assignment[1]).ToString();

          if (DocuXML.PropertyFormat.ContainsKey (docuprop))
            {
            string format = DocuXML.PropertyFormat[docuprop];
            if (format == "iso8601")
              {
              DateTime parsedValue;
              if (DateTime.TryParse (value, out parsedValue))
                value = parsedValue.ToUniversalTime().ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
              }
            else if (format == "rfc1123")
              {
              DateTime parsedValue;
              if (DateTime.TryParse (value, out parsedValue))
                value = parsedValue.ToUniversalTime().ToString ("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
              }
            }

          // As in CreateGroup: a property given twice, or the user name or password again,
          // fails the command.
          if (PropertyList.ContainsKey (DocuXML.ClarifyProperties[docuprop]))
            { errorMessage = node.name + ": " + assignment[0] + " property given more than once";
            SetRegistryForError(node.name); return -1;
            }
          PropertyList.Add (DocuXML.ClarifyProperties[docuprop], value);
          }

        // On failure errorMessage carries the command name and the server's text; on success the
        // normalised handle and its number become DSObject and DSHandle.
        result = DocuXML.DoCreateUser (PropertyList, out errorMessage);
        if (String.IsNullOrEmpty(result))
          { 
          errorMessage = node.name + ": " + errorMessage;
          SetRegistryForError (node.name);  return -1;
          }

        int handleIndex;
        CorrectHandle (ref result, out handleIndex);

        SetVariable ("DSHandle", handleIndex);
        SetVariable ("DSObject", result);
        if (!node.quiet)
          { // Write result 
          Write ("Result handle: ");  WriteLine (result);
          }

        SetRegistryClear(node.name);
        errorMessage = null;
        return 0;
        }

      /// <summary>
      /// Every parser here follows one pattern: read words until the line ends, where a word
      /// starting with "#" ends the line as a comment, -help opens the manual and stops parsing,
      /// and any other word starting with "-" is an unknown option. Returning null with
      /// errorMessage set stops parsing.
      /// </summary>
      private CommandNode ParseAddMember (out string errorMessage)
        {
        // Binds the matching Eval method as the node's handler and takes the lexer's current token
        // and line number, which later error messages use.
        CommandNode node = new CommandNode (TokenType._AddMember, EvalAddMember, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          // Only a word that begins with '#' starts a comment; a '#' inside a word stays part of
          // it.
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-quiet", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-q", word, StringComparison.OrdinalIgnoreCase))
            {
            node.quiet = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null; 
            }
          else
            node.args.Add (word);

          word = lex.NextWordOnLine();
          }

        // At least two words are required, the group and one member; there is no upper limit.
        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": missing group handle and 'added user/group handle' values";
          return null;
          }

        if (node.args.Count == 1)
          { errorMessage = "Syntax error: " + node.name + ": missing 'added user/group handle' value";
          return null;
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseCD (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._CD, EvalCD, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();
        while (!string.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-regex", word, StringComparison.OrdinalIgnoreCase))
            {
            node.regex = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else
            { // Ought to be only one non-switch argument
            // Exactly one non-option word is allowed; a second word is a syntax error, not
            // ignored.
            if (node.args.Count == 0)
              { // Arg 0 -- handle or title
              node.args.Add (word);
              }
            else
              { errorMessage = "Syntax error: " + node.name + ": excess arguments";
              return null;
              }
            }

          word = lex.NextWordOnLine();
          }

        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": missing handle value";
          return null;
          }

        errorMessage = null;
        return node;
        }

      /// <summary>
      /// Takes no arguments; any non-option word is reported as an excess argument.
      /// </summary>
      private CommandNode ParseClearcache (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._Clearcache, EvalClearcache, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else
            { errorMessage = "Syntax error: " + node.name + ": excess arguments";
            return null;
            }
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseCLS (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._CLS, EvalCLS, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else
            { errorMessage = "Syntax error: " + node.name + ": excess arguments";
            return null;
            }
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseCopy (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._Copy, EvalCopy, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-quiet", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-q", word, StringComparison.OrdinalIgnoreCase))
            {
            node.quiet = true;
            }
          else if (String.Equals ("-regex", word, StringComparison.OrdinalIgnoreCase))
            {
            node.regex = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else
            { // Ought to be two non-switch arguments
            // Exactly two words: the source (handle or title) and the destination; a third is an
            // excess argument.
            if (node.args.Count < 2)
              { // Arg 0 -- display name or document handle
                // Arg 1 -- destination collection handle
              node.args.Add (word);
              }
            else
              { errorMessage = "Syntax error: " + node.name + ": excess arguments";
              return null;
              }
            }

          word = lex.NextWordOnLine();
          }

        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": missing copied-object-handle and destination-collection-handle values";
          return null;
          }

        if (node.args.Count == 1)
          { errorMessage = "Syntax error: " + node.name + ": missing destination-collection-handle value";
          return null;
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseCreateGroup (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._CreateGroup, EvalCreateGroup, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-quiet", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-q", word, StringComparison.OrdinalIgnoreCase))
            {
            node.quiet = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else if (node.args.Count >= 1 && !word.Contains ("="))
            {
            errorMessage = "Syntax error: " + node.name + ": property missing '='; should be: propName=propValue";
            return null;
            }
          else
            { 
            node.args.Add (word);
            }

          word = lex.NextWordOnLine();
          }

        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": missing group name value";
          return null;
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseCreateUser (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._CreateUser, EvalCreateUser, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-quiet", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-q", word, StringComparison.OrdinalIgnoreCase))
            {
            node.quiet = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else if (node.args.Count >= 2 && !word.Contains ("="))
            {
            errorMessage = "Syntax error: " + node.name + ": property missing '='; should be: propName=propValue";
            return null;
            }
          else
            { 
            node.args.Add (word);
            }

          word = lex.NextWordOnLine();
          }

        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": missing user name and password values";
          return null;
          }

        if (node.args.Count == 1)
          { errorMessage = "Syntax error: " + node.name + ": missing user password value";
          return null;
          }

        errorMessage = null;
        return node;
        }

      private CommandNode ParseDelete (out string errorMessage)
        {
        CommandNode node = new CommandNode (TokenType._Delete, EvalDelete, lex.TokenContents, lex.LineNumber);

        string word = lex.NextWordOnLine();

        while (!String.IsNullOrEmpty(word))
          {
          if (word.StartsWith ("#"))
            {
            lex.RestOfLine ();

            word = null;
            break;
            }
          else if (String.Equals ("-mine", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-m", word, StringComparison.OrdinalIgnoreCase))
            {
            // -mine and -m set the node's linked flag for the delete evaluator.
            node.linked = true;
            }
          else if (String.Equals ("-quiet", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-q", word, StringComparison.OrdinalIgnoreCase))
            {
            node.quiet = true;
            }
          else if (String.Equals ("-regex", word, StringComparison.OrdinalIgnoreCase))
            {
            node.regex = true;
            }
          else if (String.Equals ("-help", word, StringComparison.OrdinalIgnoreCase) ||
                   String.Equals ("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals (word, "-?"))
            {
            DorsaZo.OpenManualSection (node.name);

            errorMessage = "Parsing stopped by 'help' request";
            return null;
            }
          else if (word.StartsWith ("-"))
            {
            errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
            return null;
            }
          else
            { // Ought to be only one non-switch argument
            if (node.args.Count == 0)
              {
              // A leading "name=" on the only argument is dropped, case-insensitively:
              // "Name=Report" is stored as "Report".
              if (word.StartsWith ("name=", StringComparison.OrdinalIgnoreCase))
                {
                word = word.Substring (5);
                }

              node.args.Add (word);
              }
            else
              { errorMessage = "Syntax error: " + node.name + ": excess arguments";
              return null;
              }
            }

          word = lex.NextWordOnLine();
          }

        // The one argument is required; options alone leave the command incomplete.
        if (node.args.Count == 0)
          { errorMessage = "Syntax error: " + node.name + ": handleOrFilename argument missing";
          return null;
          }

        errorMessage = null;
        return node;
        }
      }
    }
