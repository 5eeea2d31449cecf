/*
 * Drives the script editor's menus. New, Open, Save, Save As and Close keep TextScript,
 * ScriptPathname and scriptIsDirty in step, and the title bar and the Save item mirror that flag.
 * Every path that would discard text goes through AskToSave first and stops on Cancel.
 * TextScript_TextChanged sets the dirty flag, and every save or load clears it afterwards.
 * Run/Stop passes the selection or the whole script to RunScript, which parses and then evaluates
 * it, while isRunning lets a second click during the run act as a stop request. Preferences
 * round-trip through a dialog into the current user's registry, and diagnosticStream gets
 * timestamped lines until the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DorsaZo.Properties;
using Microsoft.Win32;

namespace DorsaZo
{
  public partial class MainForm
  {
    /// <summary>
    /// Returns the user's choice; callers abort only on Cancel, while Yes saves first and No
    /// discards. Yes whose Save As dialog is cancelled returns Cancel, as nothing was saved.
    /// </summary>
    DialogResult AskToSave()
    {
      var result = MessageBox.Show("Your script has changed; save it?",
        "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      switch (result)
      {
        case DialogResult.Yes:
          if (!DoSave()) result = DialogResult.Cancel;
          break;
        case DialogResult.Cancel:
          break;
        case DialogResult.No:
          break;
      }
      return result;
    }

    bool DoSave()
    {
      // Nothing is written when nothing changed; with no path yet it falls to Save As, whose false
      // result means that dialog was cancelled.
      if (!scriptIsDirty) return true;

      if (string.IsNullOrEmpty(ScriptPathname)) return DoSaveAs();

      // WriteAllText replaces the whole file; if it throws, the flag, Save item and title keep
      // their old state because they are updated only after the write.
      File.WriteAllText(ScriptPathname, TextScript.Text);
      scriptIsDirty = false;
      MenuFileSave.Enabled = false;
      // The title loses the '*' that TextScript_TextChanged added and keeps only the product and
      // file names.
      Text = Application.ProductName + " - " + Path.GetFileName(ScriptPathname);
      AddToMRU(ScriptPathname);
      return true;
    }

    bool DoSaveAs()
    {
      SaveFileDialog dlg = new SaveFileDialog()
      {
        Filter = @"DocuShare Script (*.dsx)|*.dsx|All files (*.*)|*.*",
        Title = @"Save Script",
      };
      // A known script's folder wins; otherwise the first Recent entry, then the Documents folder.
      if (string.IsNullOrEmpty(ScriptPathname))
      {
        if (RecentToolStripMenuItem.DropDownItems.Count > 0)
          dlg.InitialDirectory = RecentToolStripMenuItem.DropDownItems[0].Text;
        else dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      }
      else
      {
        // GetDirectoryName gives the current script's folder, e.g. "C:\s" for "C:\s\job.dsx".
        dlg.InitialDirectory = Path.GetDirectoryName(ScriptPathname);
      }
      // Appends .dsx when the typed name has no extension.
      dlg.DefaultExt = "dsx";
      // The dialog asks before replacing an existing file, so the write below overwrites without
      // asking again.
      dlg.OverwritePrompt = true;
      // Cancel returns false with nothing changed, and DoSave and AskToSave pass that on.
      if (dlg.ShowDialog() == DialogResult.Cancel) return false;
      // The new path is stored first, so later Save clicks write here without a dialog.
      ScriptPathname = dlg.FileName;
      File.WriteAllText(ScriptPathname, TextScript.Text);
      scriptIsDirty = false;
      MenuFileSave.Enabled = false;
      Text = Application.ProductName + " - " + Path.GetFileName(ScriptPathname);
      AddToMRU(ScriptPathname);
      return true;
    }

    void MenuFileNew_Click(object sender, EventArgs e)
    {
      if (scriptIsDirty)
      {
        if (AskToSave() == DialogResult.Cancel) return;
      }
      // Clear raises TextChanged and sets the dirty flag again, which is why the flag is reset
      // after it.
      TextScript.Clear();
      scriptIsDirty = false;
      MenuFileSave.Enabled = false;
      // A null path sends the next save to Save As.
      ScriptPathname = null;
      Text = Application.ProductName;
    }

    void MenuFileOpen_Click(object sender, EventArgs e)
    {
      if (scriptIsDirty)
      {
        if (AskToSave() == DialogResult.Cancel) return;
      }
      OpenFileDialog dlg = new OpenFileDialog()
      {
        Filter = @"DocuShare Script (*.dsx)|*.dsx|All files (*.*)|*.*",
        Title = @"Open Script",
      };
      // This uses the same folder order as DoSaveAs: the current script's folder, then the first
      // Recent entry, then Documents.
      if (!string.IsNullOrEmpty(ScriptPathname)) dlg.InitialDirectory = Path.GetDirectoryName(ScriptPathname);
      else if (RecentToolStripMenuItem.DropDownItems.Count > 0)
        dlg.InitialDirectory = RecentToolStripMenuItem.DropDownItems[0].Text;
      else dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      dlg.DefaultExt = "dsx";
      if (dlg.ShowDialog() == DialogResult.Cancel) return;
      LoadFile(dlg.FileName);
    }

    /// <summary>
    /// Exceptions from reading are caught and shown in a message box rather than propagated, so
    /// callers do no handling of their own.
    /// </summary>
    void LoadFile(string pathname)
    {
      try
      {
        // Assigning Text raises TextChanged, which marks the script dirty, so the dirty flag must
        // be cleared after this line and not before.
        TextScript.Clear(); TextScript.Text = File.ReadAllText(pathname);
        ScriptPathname = pathname;
        scriptIsDirty = false;
        MenuFileSave.Enabled = false;
        Text = Application.ProductName + " - " + Path.GetFileName(ScriptPathname);
        AddToMRU(pathname);
      }
      catch (Exception exc)
      {
        MessageBox.Show("Could not read the script: " + exc.Message);
      }
    }

    void MenuFileSave_Click(object sender, EventArgs e)
    {
      // The result is ignored; a cancelled Save As leaves the script dirty and Save enabled.
      DoSave();
    }
    void MenuFileSaveAs_Click(object sender, EventArgs e)
    {
      DoSaveAs();
    }

    void MenuFileClose_Click(object sender, EventArgs e)
    {
      if (scriptIsDirty)
      {
        if (AskToSave() == DialogResult.Cancel) return;
      }
      // Close also empties the result pane, which New leaves as it is.
      TextResult.Clear();
      TextScript.Clear();
      scriptIsDirty = false;
      MenuFileSave.Enabled = false;
      ScriptPathname = null;
      Text = Application.ProductName;
    }

    void MenuFileExit_Click(object sender, EventArgs e)
    {
      // Exit closes the open forms, so MainForm_FormClosed still runs and closes the diagnostic
      // log.
      Application.Exit();
    }

    void MenuRunStop_Click(object sender, EventArgs e)
    {
      // isRunning is false both before any run and after a stop request, so this branch always
      // starts a new run.
      if (!isRunning)
      {
        ((ToolStripMenuItem)sender).Text = "&Stop";
        if (ClearResultBeforeRunning)
          TextResult.Clear();
        // Lets the new menu text and the cleared result repaint before the run keeps the UI thread
        // busy.
        Application.DoEvents();
        int lineNumber;
        string code;
        // A non-empty selection runs only the selected text.
        if (TextScript.SelectionLength > 0)
        {
          code = TextScript.SelectedText;
          // The line breaks before the selection are counted, so a selection starting on the third
          // editor line gives 3 and reported line numbers match the editor.
          lineNumber = TextScript.Text.Substring(0, TextScript.SelectionStart).Split('\n').Length;
        }
        else
        {
          code = TextScript.Text;
          // The whole script counts its lines from 1.
          lineNumber = 1;
        }
        // isRunning is true only while RunScript runs on this thread, and it is cleared right
        // after, whatever the result.
        isRunning = true;
        int result = RunScript(code, lineNumber, out _);
        isRunning = false;
        // A failed run's result becomes the process exit code; a run that succeeded keeps the
        // code its exit command set, or 0.
        if (result != 0) Environment.ExitCode = result;
        // Moves the caret to the end so the newest output is in view.
        TextResult.Select(TextResult.TextLength, 0);
        TextResult.ScrollToCaret();
        ((ToolStripMenuItem)sender).Text = "&Run";
        // diagnosticStream is null unless a log is open, and MainForm_FormClosed sets it to null,
        // so every write is guarded.
        if (diagnosticStream != null)
        {
          diagnosticStream.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
          diagnosticStream.WriteLine("Leaving MenuRunStop_Click()");
          diagnosticStream.Flush();
        }
      }
      else
      {
        // A second click can only reach this handler while the run pumps messages through
        // DoEvents; clearing the flag is the stop request.
        isRunning = false;
      }
    }

    void TextScript_TextChanged(object sender, EventArgs e)
    {
      // Only the first change after a save or load updates the title and Save item; the '*' marks
      // unsaved work.
      if (!scriptIsDirty)
      {
        scriptIsDirty = true;
        MenuFileSave.Enabled = true;
        // For "C:\s\job.dsx" the title becomes the product name followed by " - *job.dsx".
        if (!string.IsNullOrEmpty(ScriptPathname)) Text = Application.ProductName + " - *" + Path.GetFileName(ScriptPathname);
        else Text = Application.ProductName + " - *(new)";
      }
    }

    void AboutToolStripMenuItem_Click(object sender, EventArgs e)
    {
      using AboutForm form = new AboutForm();
      // ShowDialog blocks until the About box closes, and the using declaration disposes it
      // afterwards, since closing a modal form does not dispose it.
      form.ShowDialog();
    }

    void ManualToolStripMenuItem_Click(object sender, EventArgs e)
    {
      // A nonzero exit code means the manual could not be opened, and errmsg carries the reason.
      int exitCode = OpenThisFile(DorsaZo.LocalManual, ".pdf", out var errmsg);
      if (exitCode != 0)
        MessageBox.Show("Could not open manual: " + errmsg, @"Manual Open Failure", MessageBoxButtons.OK,
        MessageBoxIcon.Error);
    }

    void PreferencesToolStripMenuItem_Click(object sender, EventArgs e)
    {
      PreferencesForm form = new PreferencesForm()
      {
        ClearResultBeforeRunning = this.ClearResultBeforeRunning,
        LogDiagnostic = this.LogDiagnostic,
        ManualBrowser = DorsaZo.BrowserCommand,
        CanLogDiagnostic = !string.IsNullOrEmpty(_ScriptPathname), // LogDiagnostic requires a saved script first.
      };
      // Only OK copies values back; Cancel leaves every preference as it was.
      if (form.ShowDialog() == DialogResult.OK)
      {
        ClearResultBeforeRunning = form.ClearResultBeforeRunning;
        LogDiagnostic = form.LogDiagnostic;
        DorsaZo.BrowserCommand = form.ManualBrowser;
        // OpenSubKey never creates the key, so preferences persist only when the key already
        // exists; flags are stored as the strings "yes" and "no".
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RalraVio\DorsaZo", true))
        {
          if (key != null)
          {
            key.SetValue("ClearResultBeforeRunning", ClearResultBeforeRunning ? "yes" : "no");
            key.SetValue("LogDiagnostic", LogDiagnostic ? "yes" : "no");
            key.SetValue("BrowserCommand", DorsaZo.BrowserCommand);
          }
        }
      }
    }

    /// <summary>
    /// This runs after closing completes and logs the final exit code before the stream is closed.
    /// </summary>
    void MainForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      if (diagnosticStream != null)
      {
        string now = DateTime.Now.ToString("HH:mm:ss.fff ");
        diagnosticStream.Write(now);
        diagnosticStream.WriteLine("MainForm_FormClosed(); Environment.ExitCode=" + Environment.ExitCode);
        diagnosticStream.Write(now);
        diagnosticStream.WriteLine("Closing & disposing diagnosticStream");
        diagnosticStream.Flush();
        diagnosticStream.Close();
        diagnosticStream.Dispose();
        // Clearing the field makes every later null check skip logging.
        diagnosticStream = null;
      }
    }

    /// <summary>
    /// Clean up the yucky empty user.config folders that .NET gin up when we read/write settings.
    /// </summary>
    void CleanupPropertiesFiles()
    {
      // The folder lies under the user's local application data folder.
      var companyFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), @"RalraVio,_Inc"));
      if (!companyFolder.Exists) return;
      // Each matching folder is deleted with its contents; the parent goes only when empty, since
      // a non-recursive Delete throws otherwise.
      foreach (var exeFolder in companyFolder.GetDirectories(@"DorsaZo.exe*"))
        exeFolder.Delete(true);
      // After that, if the here are no folders or files in the main folder, remove it as well.
      if (companyFolder.GetDirectories().Length == 0 && companyFolder.GetFiles().Length == 0)
        companyFolder.Delete(false);
    }

    /// <summary>
    /// The item does nothing when no script has been saved or no log exists yet.
    /// </summary>
    void OpenDiagLogToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(_ScriptPathname)) return;
      // The log sits beside the script with its extension replaced, e.g. "C:\s\job.dsx" becomes
      // "C:\s\job.diag.log", and GetExtension then yields ".log".
      string path = Path.ChangeExtension(_ScriptPathname, @".diag.log");
      if (!File.Exists(path)) return;
      string extension = Path.GetExtension(path);
      // A nonzero exit code means opening failed, and errmsg says why.
      int exitCode = OpenThisFile(path, extension, out var errmsg);
      if (exitCode != 0)
        MessageBox.Show(null, errmsg, "DorsaZo", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// components holds designer-created components, and base.Dispose runs in every case so the
    /// form's controls are released too.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the menu, the status strip and a horizontal split with the script editor above a
    /// read-only result box, suspending layout while controls are added and resuming it once at the
    /// end. Save, Recent and Open Diag Log start disabled, and the green Online dot starts hidden
    /// so only the red Offline dot shows. TextScript's TextChanged handler is wired here.
    /// </summary>
    private void InitializeComponent()
    {
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
      this.MainMenu = new MenuStrip();
      this.MenuFile = new ToolStripMenuItem();
      this.MenuFileNew = new ToolStripMenuItem();
      this.MenuFileOpen = new ToolStripMenuItem();
      this.RecentToolStripMenuItem = new ToolStripMenuItem();
      this.MenuFileSave = new ToolStripMenuItem();
      this.MenuFileSaveAs = new ToolStripMenuItem();
      this.MenuFileClose = new ToolStripMenuItem();
      this.OpenDiagLogToolStripMenuItem = new ToolStripMenuItem();
      this.MenuFileExit = new ToolStripMenuItem();
      this.MenuRunStop = new ToolStripMenuItem();
      this.PreferencesToolStripMenuItem = new ToolStripMenuItem();
      this.HelpToolStripMenuItem = new ToolStripMenuItem();
      this.ManualToolStripMenuItem = new ToolStripMenuItem();
      this.AboutToolStripMenuItem = new ToolStripMenuItem();
      this.StatusMain = new StatusStrip();
      this.ToolStripStatusOffline = new ToolStripStatusLabel();
      this.ToolStripStatusOnline = new ToolStripStatusLabel();
      this.ToolStripStatus = new ToolStripStatusLabel();
      this.ToolStripURL = new ToolStripStatusLabel();
      this.ToolStripCollection = new ToolStripStatusLabel();
      this.ToolStripDirectory = new ToolStripStatusLabel();
      this.TextScript = new TextBox();
      this.TextResult = new RichTextBox();
      this.SplitContainer1 = new SplitContainer();
      this.MainMenu.SuspendLayout();
      this.StatusMain.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.SplitContainer1)).BeginInit();
      this.SplitContainer1.Panel1.SuspendLayout();
      this.SplitContainer1.Panel2.SuspendLayout();
      this.SplitContainer1.SuspendLayout();
      this.SuspendLayout();
      // 
      // MainMenu
      // 
      this.MainMenu.Items.AddRange(new ToolStripItem[]
      {
      this.MenuFile,
      this.MenuRunStop,
            this.PreferencesToolStripMenuItem,
      this.HelpToolStripMenuItem});
      this.MainMenu.Location = new Point(0, 0);
      this.MainMenu.Name = "MainMenu";
      this.MainMenu.Size = new Size(522, 24);
      this.MainMenu.TabIndex = 0;
      this.MainMenu.Text = "menuMain";
      // 
      // MenuFile
      // 
      this.MenuFile.DropDownItems.AddRange(new ToolStripItem[]
      {
      this.MenuFileNew,
      this.MenuFileOpen,
      this.RecentToolStripMenuItem,
      this.MenuFileSave,
      this.MenuFileSaveAs,
      this.MenuFileClose,
            this.OpenDiagLogToolStripMenuItem,
      this.MenuFileExit});
      this.MenuFile.Name = "MenuFile";
      this.MenuFile.Size = new Size(37, 20);
      this.MenuFile.Text = "&File";
      // 
      // MenuFileNew
      // 
      this.MenuFileNew.Name = "MenuFileNew";
      this.MenuFileNew.ShortcutKeys = ((Keys)((Keys.Control | Keys.N)));
      this.MenuFileNew.Size = new Size(186, 22);
      this.MenuFileNew.Text = "&New";
      this.MenuFileNew.Click += MenuFileNew_Click;
      // 
      // MenuFileOpen
      // 
      this.MenuFileOpen.Name = "MenuFileOpen";
      this.MenuFileOpen.ShortcutKeys = ((Keys)((Keys.Control | Keys.O)));
      this.MenuFileOpen.Size = new Size(186, 22);
      this.MenuFileOpen.Text = "&Open...";
      this.MenuFileOpen.Click += new EventHandler(this.MenuFileOpen_Click);
      // 
      // RecentToolStripMenuItem
      // 
      this.RecentToolStripMenuItem.Enabled = false;
      this.RecentToolStripMenuItem.Name = "RecentToolStripMenuItem";
      this.RecentToolStripMenuItem.Size = new Size(186, 22);
      this.RecentToolStripMenuItem.Text = "Recent";
      // 
      // MenuFileSave
      // 
      this.MenuFileSave.Enabled = false;
      this.MenuFileSave.Name = "MenuFileSave";
      this.MenuFileSave.ShortcutKeys = ((Keys)((Keys.Control | Keys.S)));
      this.MenuFileSave.Size = new Size(186, 22);
      this.MenuFileSave.Text = "&Save";
      this.MenuFileSave.Click += new EventHandler(this.MenuFileSave_Click);
      // 
      // MenuFileSaveAs
      // 
      this.MenuFileSaveAs.Name = "MenuFileSaveAs";
      this.MenuFileSaveAs.ShortcutKeys = ((Keys)((Keys.Alt | (Keys.Control | Keys.S))));
      this.MenuFileSaveAs.Size = new Size(186, 22);
      this.MenuFileSaveAs.Text = "Save &As...";
      this.MenuFileSaveAs.Click += new EventHandler(this.MenuFileSaveAs_Click);
      // 
      // MenuFileClose
      // 
      this.MenuFileClose.Name = "MenuFileClose";
      this.MenuFileClose.ShortcutKeys = ((Keys)((Keys.Control | Keys.W)));
      this.MenuFileClose.Size = new Size(186, 22);
      this.MenuFileClose.Text = "&Close";
      this.MenuFileClose.Click += new EventHandler(this.MenuFileClose_Click);
      // 
      // OpenDiagLogToolStripMenuItem
      // 
      this.OpenDiagLogToolStripMenuItem.Enabled = false;
      this.OpenDiagLogToolStripMenuItem.Name = "OpenDiagLogToolStripMenuItem";
      this.OpenDiagLogToolStripMenuItem.Size = new Size(186, 22);
      this.OpenDiagLogToolStripMenuItem.Text = "Open Diag Log";
      this.OpenDiagLogToolStripMenuItem.Click += OpenDiagLogToolStripMenuItem_Click;
      // 
      // MenuFileExit
      // 
      this.MenuFileExit.Name = "MenuFileExit";
      this.MenuFileExit.ShortcutKeys = ((Keys)((Keys.Alt | Keys.F4)));
      this.MenuFileExit.Size = new Size(186, 22);
      this.MenuFileExit.Text = "E&xit";
      this.MenuFileExit.Click += new EventHandler(this.MenuFileExit_Click);
      // 
      // MenuRunStop
      // 
      this.MenuRunStop.Name = "MenuRunStop";
      this.MenuRunStop.Size = new Size(40, 20);
      this.MenuRunStop.Text = "&Run";
      this.MenuRunStop.Click += new EventHandler(this.MenuRunStop_Click);
      // 
      // PreferencesToolStripMenuItem
      // 
      this.PreferencesToolStripMenuItem.Name = "PreferencesToolStripMenuItem";
      this.PreferencesToolStripMenuItem.Size = new Size(80, 20);
      this.PreferencesToolStripMenuItem.Text = "Preferences";
      this.PreferencesToolStripMenuItem.Click += new EventHandler(this.PreferencesToolStripMenuItem_Click);
      // 
      // HelpToolStripMenuItem
      // 
      this.HelpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
      {
      this.ManualToolStripMenuItem,
      this.AboutToolStripMenuItem});
      this.HelpToolStripMenuItem.Name = "HelpToolStripMenuItem";
      this.HelpToolStripMenuItem.Size = new Size(44, 20);
      this.HelpToolStripMenuItem.Text = "&Help";
      // 
      // ManualToolStripMenuItem
      // 
      this.ManualToolStripMenuItem.Name = "ManualToolStripMenuItem";
      this.ManualToolStripMenuItem.Size = new Size(114, 22);
      this.ManualToolStripMenuItem.Text = "Manual";
      this.ManualToolStripMenuItem.Click += new EventHandler(this.ManualToolStripMenuItem_Click);
      // 
      // AboutToolStripMenuItem
      // 
      this.AboutToolStripMenuItem.Name = "AboutToolStripMenuItem";
      this.AboutToolStripMenuItem.Size = new Size(114, 22);
      this.AboutToolStripMenuItem.Text = "&About";
      this.AboutToolStripMenuItem.Click += new EventHandler(this.AboutToolStripMenuItem_Click);
      // 
      // StatusMain
      // 
      this.StatusMain.Items.AddRange(new ToolStripItem[]
      {
       this.ToolStripStatusOffline,
       this.ToolStripStatusOnline,
       this.ToolStripStatus,
       this.ToolStripURL,
       this.ToolStripCollection,
       this.ToolStripDirectory});
      this.StatusMain.Location = new Point(0, 448);
      this.StatusMain.Name = "StatusMain";
      this.StatusMain.Size = new Size(522, 24);
      this.StatusMain.TabIndex = 1;
      this.StatusMain.Text = "statusMain";
      // 
      // ToolStripStatusOffline
      // 
      this.ToolStripStatusOffline.Image = Resources.Red_dot;
      this.ToolStripStatusOffline.Name = "ToolStripStatusOffline";
      this.ToolStripStatusOffline.Size = new Size(16, 19);
      // 
      // ToolStripStatusOnline
      // 
      this.ToolStripStatusOnline.Image = Resources.Green_dot;
      this.ToolStripStatusOnline.Name = "ToolStripStatusOnline";
      this.ToolStripStatusOnline.Size = new Size(16, 19);
      this.ToolStripStatusOnline.Visible = false;
      // 
      // ToolStripStatus
      // 
      this.ToolStripStatus.BackColor = SystemColors.Control;
      this.ToolStripStatus.BorderSides = ToolStripStatusLabelBorderSides.Right;
      this.ToolStripStatus.Name = "ToolStripStatus";
      this.ToolStripStatus.Size = new Size(90, 19);
      this.ToolStripStatus.Text = "Not connected";
      this.ToolStripStatus.TextAlign = ContentAlignment.MiddleLeft;
      // 
      // ToolStripURL
      // 
      this.ToolStripURL.BorderSides = ToolStripStatusLabelBorderSides.Right;
      this.ToolStripURL.Name = "ToolStripURL";
      this.ToolStripURL.Size = new Size(4, 19);
      // 
      // ToolStripCollection
      // 
      this.ToolStripCollection.BorderSides = ToolStripStatusLabelBorderSides.Right;
      this.ToolStripCollection.Name = "ToolStripCollection";
      this.ToolStripCollection.Size = new Size(4, 19);
      this.ToolStripCollection.Visible = false;
      // 
      // ToolStripDirectory
      // 
      this.ToolStripDirectory.BorderSides = ToolStripStatusLabelBorderSides.Right;
      this.ToolStripDirectory.Name = "ToolStripDirectory";
      this.ToolStripDirectory.Size = new Size(4, 19);
      // 
      // TextScript
      // 
      this.TextScript.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
      this.TextScript.Font = new Font("Verdana", 9.75F, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
      this.TextScript.Location = new Point(6, 3);
      this.TextScript.MinimumSize = new Size(292, 85);
      this.TextScript.Multiline = true;
      this.TextScript.Name = "TextScript";
      this.TextScript.ScrollBars = ScrollBars.Both;
      this.TextScript.Size = new Size(513, 203);
      this.TextScript.TabIndex = 3;
      this.TextScript.WordWrap = false;
      this.TextScript.TextChanged += new EventHandler(this.TextScript_TextChanged);
      // 
      // TextResult
      // 
      this.TextResult.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
      this.TextResult.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, (byte)(0));
      this.TextResult.Location = new Point(6, 3);
      this.TextResult.Name = "TextResult";
      this.TextResult.ReadOnly = true;
      this.TextResult.Size = new Size(513, 201);
      this.TextResult.TabIndex = 6;
      this.TextResult.Text = "";
      this.TextResult.WordWrap = false;
      // 
      // SplitContainer1
      // 
      this.SplitContainer1.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
      this.SplitContainer1.Location = new Point(0, 27);
      this.SplitContainer1.Name = "SplitContainer1";
      this.SplitContainer1.Orientation = Orientation.Horizontal;
      // 
      // SplitContainer1.Panel1
      // 
      this.SplitContainer1.Panel1.Controls.Add(this.TextScript);
      // 
      // SplitContainer1.Panel2
      // 
      this.SplitContainer1.Panel2.Controls.Add(this.TextResult);
      this.SplitContainer1.Size = new Size(522, 420);
      this.SplitContainer1.SplitterDistance = 209;
      this.SplitContainer1.TabIndex = 7;
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(522, 472);
      this.Controls.Add(this.SplitContainer1);
      this.Controls.Add(this.StatusMain);
      this.Controls.Add(this.MainMenu);
      this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
      this.MainMenuStrip = this.MainMenu;
      this.MinimumSize = new Size(400, 347);
      this.Name = "MainForm";
      this.Text = "DorsaZo";
      this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
      this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
      this.Load += new EventHandler(this.MainForm_Load);
      this.MainMenu.ResumeLayout(false);
      this.MainMenu.PerformLayout();
      this.StatusMain.ResumeLayout(false);
      this.StatusMain.PerformLayout();
      this.SplitContainer1.Panel1.ResumeLayout(false);
      this.SplitContainer1.Panel1.PerformLayout();
      this.SplitContainer1.Panel2.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.SplitContainer1)).EndInit();
      this.SplitContainer1.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>
    /// Returns 1 when parsing fails, -1 when errors were counted but nothing else failed, 0 on
    /// success, otherwise the code from Eval.
    /// </summary>
    private int RunScript(string text, int startingLineNumber, out int lineNumber)
    {
      // Each run starts with no counted errors and a zero exit code.
      ErrorCount = 0;
      Environment.ExitCode = 0;
      // Keeps the script from being edited while DoEvents lets input through during the run.
      TextScript.ReadOnly = true;
      Application.DoEvents();
      // A parse failure returns 1 at once, with the line number that Parse reported.
      if (!Parse(text, startingLineNumber, out lineNumber))
      {
        // ReadOnly is reset on every return path so the editor becomes editable again.
        TextScript.ReadOnly = false;
        return 1;
      }
      // With nothing to evaluate, the result depends only on ErrorCount.
      if (commands == null || commands.Count == 0)
      {
        TextScript.ReadOnly = false;
        Application.DoEvents();
        if (ErrorCount != 0) return -1;
        return 0; // No error, report success.
      }
      // Eval's line number replaces the one from Parse.
      int exitCode = Eval(out lineNumber);
      TextScript.ReadOnly = false;
      Application.DoEvents();
      // Counted errors turn a 0 from Eval into -1, while a nonzero Eval code is returned as it is,
      // even when errors were counted.
      if (exitCode == 0) // eval success
      {
        if (ErrorCount != 0) return -1;
      }
      return exitCode;
    }
  }
}
