/*
 * Runs the script commands that start an external program, end the run, switch event logging,
 * download server objects, and turn a handle into the DSHandle/DSObject variables. Each command
 * has a Parse method and an Eval method. The Parse method reads words from the lexer into the
 * flags and args of a CommandNode, and the Eval method runs that node later. Every Eval method
 * first returns -1 with "User abort" once isRunning is false. EvalGet sends a handle, by its class
 * prefix, to GetDocument, GetCollection (which recurses into member collections) or
 * GetMailMessage. All three use DecodeDest to turn the optional second argument into a folder and
 * a file name. Outcomes are recorded through SetRegistryClear and SetRegistryForError and through
 * shared result fields and script variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace DorsaZo {
	public partial class MainForm : System.Windows.Forms.Form {
		#region Eval Exec command
		/// <summary>
		/// Turns args[0] into an executable, builds one argument line from the other args and
		/// starts the program with no shell. Unless node.async is set, it then waits until the
		/// program exits or the script stops. It returns 0 when the launch works and any wait ends
		/// in an exit, and -1 with errorMessage set otherwise.
		/// </summary>
		private int EvalExec(CommandNode node, out string errorMessage) {
			if (!isRunning) { errorMessage = "User abort"; return -1; }
			errorMessage = null;
			string fileName = Substitute(node.args[0]).ToString();
			if (String.IsNullOrEmpty(fileName)) {
				SetRegistryForError(node.name);
				errorMessage = "Error: " + node.name + ": no command specified.";
				return -1;
			}
			string fileFound = null;
			// Names are resolved in this order. A rooted name is used as given. A relative name
			// with a separator after its first character is resolved against the current
			// directory. A bare name is looked up in each PATH directory in turn, and the first
			// one that exists wins. The lookup uses the name exactly as written, so "run" finds
			// only a file called "run" and not "run.exe".
			if (!Path.IsPathRooted(fileName)) {
				if (fileName.IndexOf(Path.DirectorySeparatorChar) > 0) {
					fileFound = Path.GetFullPath(fileName);
				} else {
					string[] pathVar = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator);
					foreach (string dir in pathVar) {
						string fileTest = Path.Combine(dir, fileName);
						if (File.Exists(fileTest)) {
							fileFound = fileTest;
							break;
						}
					}
					if (fileFound == null) {
						SetRegistryForError(node.name);
						errorMessage = "Error: " + node.name + ": no file found for command: " + fileName;
						return -1;
					}
				}
			} else {
				fileFound = fileName;
			}
			// Rooted and relative names skip the PATH lookup, so this is the only place their
			// existence is checked.
			if (!File.Exists(fileFound)) {
				SetRegistryForError(node.name);
				errorMessage = "Error: " + node.name + ": file not found for command: " + fileFound;
				return -1;
			}

			// Concatenate arguments
			ProcessStartInfo startInfo = new ProcessStartInfo {
				UseShellExecute = false,

				// Requires: UseShellExecute to be false.
				CreateNoWindow = node.suppressed,
				FileName = fileFound
			};
			// cmdline stays null when args[0] is the only argument, so Arguments ends up empty.
			StringBuilder cmdline = null;
			for (int argn = 1; argn < node.args.Count; argn++) {
				object argval = Substitute(node.args[argn]);
				// Null values become empty, and embedded double quotes are doubled before any
				// wrapping, so say "hi" becomes "say ""hi""".
				string argstr = argval != null ? argval.ToString().Replace("\"", "\"\"") : String.Empty;
				// An argument is wrapped in double quotes when it is empty, so that it still takes
				// a slot, or when it holds a space, a double quote or a single quote. For example,
				// the args a, an empty value and b c give a "" "b c".
				Boolean arg_is_quoted = argstr.Length == 0 || argstr.IndexOf(' ') > -1 || argstr.IndexOf('"') > -1 || argstr.IndexOf('\'') > -1;
				if (cmdline == null) {
					cmdline = new StringBuilder(1024);
				} else {
					cmdline.Append(" ");
				}
				if (arg_is_quoted) {
					cmdline.Append("\"");
				}
				cmdline.Append(argstr ?? String.Empty);
				if (arg_is_quoted) {
					cmdline.Append("\"");
				}
			}

			startInfo.Arguments = cmdline != null ? cmdline.ToString() : String.Empty;
			using Process exec = Process.Start(startInfo);
			// Process.Start returns null when it starts no new process.
			if (exec == null) {
				SetRegistryForError(node.name);
				errorMessage = "Error: " + node.name + ": unable to launch process: " + fileFound;
				return -1;
			}
			// The echo shows the name as typed, not the resolved path.
			if (!node.quiet) {
				WriteTimestamp();
				Write("Launched process: ");
				Write(fileName);
				if (!String.IsNullOrEmpty(startInfo.Arguments)) {
					Write(" ");
					Write(startInfo.Arguments);
				}
				WriteLine();
			}
			// The registry is cleared as soon as the launch succeeds. An async node returns 0 from
			// here without waiting.
			SetRegistryClear(node.name);
			// The wait runs in one-second slices, so a cleared isRunning (from a user abort or
			// EvalExit) is noticed within about a second.
			if (node.async == false) {
				// waiting
				while (isRunning && !exec.HasExited) {
					exec.WaitForExit(1000);
				}
				// DSError is set to 0 even when the exit code is not zero, so a script sees the
				// child's outcome only through DSStatus.
				if (exec.HasExited) {
					SetVariable("DSStatus", exec.ExitCode);
					SetVariable("DSError", 0);
					if (!node.quiet) {
						WriteTimestamp();
						Write("Process exit code: ");
						WriteLine(exec.ExitCode.ToString());
					}
				} else {
					// The loop stopped because isRunning went false while the child was still
					// running, so the child is killed and the command fails.
					exec.Kill();
					if (!node.quiet) {
						WriteTimestamp();
						WriteLine("Process termianted");
					}
					SetRegistryForError(node.name);
					errorMessage = "Error: " + node.name + ": user terminated process: " + fileFound;
					return -1;
				}
			}
			return 0;
		}
		#endregion

		#region Eval Exit
		/// <summary>
		/// Accepts at most one value, an optional exit code. A "#" word drops the rest of the line.
		/// A word starting with "-" counts as a value only when the rest matches OnlyDigits, so
		/// "-3" is accepted while "-x" and a lone "-" are rejected.
		/// </summary>
		private CommandNode ParseExit(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._Exit, EvalExit, lex.TokenContents, lex.LineNumber);
			string word = lex.NextWordOnLine();
			while (!String.IsNullOrEmpty(word)) {
				if (word.StartsWith("#")) {
					lex.RestOfLine();
					word = null;
					break;
				}
				// The help words are tested before the dash check, so -h and -? open the manual
				// instead of failing as unknown options.
				if (String.Equals("-help", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals(word, "-?")) {
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				}
				if (word.StartsWith("-")) {
					// ... check for negative numbers
					if (word.Length == 1 || ! OnlyDigits.IsMatch(word.Substring(1))) {
						errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
						return null;
					}
				}
				// - parameter values
				if (node.args.Count == 0) {
					node.args.Add(word);
				} else {
					errorMessage = "Syntax error: " + node.name + ": excess arguments";
					return null;
				}
				word = lex.NextWordOnLine();
			}
			errorMessage = null;
			return node;
		}

		/// <summary>
		/// Shows the connection as closed and drops DocuXML, so a later Get or GetHandle reports
		/// "Not logged in". It also clears isRunning, which makes every later Eval return "User
		/// abort" and ends an Exec wait loop.
		/// </summary>
		private int EvalExit(CommandNode node, out string errorMessage) {
			if (!isRunning) { errorMessage = "User abort"; return -1; }
			ToolStripStatus.Text = "Not connected";
			ToolStripStatusOffline.Visible = true;
			ToolStripStatusOnline.Visible = false;
			DocuXML = null;
			string reason = node.args != null && node.args.Count > 0 ? Substitute(node.args[0]).ToString() : null;
			if (!String.IsNullOrWhiteSpace(reason)) {
				Int32 result;
				// Only a non-zero integer changes the process exit code. "exit 3" sets 3, while
				// "exit 0", "exit abc" or a value outside the Int32 range leave it unchanged.
				if (Int32.TryParse(reason, out result) && result != 0) {
					Environment.ExitCode = result;
				}
			}
			isRunning = false;
			errorMessage = null;
			return 0;
		}
		#endregion

		#region Eval Eventlog command
		/// <summary>
		/// Reads at most one token and dequotes it. Any further tokens on the line are not consumed
		/// here.
		/// </summary>
		private CommandNode ParseEventlog(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._Eventlog, EvalEventlog, lex.TokenContents, lex.LineNumber);
			if (lex.NextOnLine()) {
				node.args.Add(Dequote(lex.TokenContents));
			}
			errorMessage = null;
			return node;
		}

		private int EvalEventlog(CommandNode node, out string errorMessage) {
			if (!isRunning) { errorMessage = "User abort"; return -1; }
			errorMessage = null;

			// With no argument the current state is reported; with one argument the state is set.
			if (node.args.Count == 0) {
				WriteLine("EventLog " + (EventLogEnabled ? "on" : "off"));
				return 0;
			} else if (node.args.Count == 1) {
				string flag = Substitute(node.args[0]).ToString();
				if (
				flag.Equals("on", StringComparison.OrdinalIgnoreCase) ||
				flag.Equals("true", StringComparison.OrdinalIgnoreCase) ||
				flag.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
				flag.Equals("1", StringComparison.OrdinalIgnoreCase)
				) {
					EventLogEnabled = true;
				} else if (
					flag.Equals("off", StringComparison.OrdinalIgnoreCase) ||
					flag.Equals("false", StringComparison.OrdinalIgnoreCase) ||
					flag.Equals("no", StringComparison.OrdinalIgnoreCase) ||
					flag.Equals("0", StringComparison.OrdinalIgnoreCase)
				) {
					EventLogEnabled = false;
				} else {
					// An unknown flag leaves EventLogEnabled unchanged. The message is both
					// printed and returned.
					errorMessage = "Invalid EventLog flag: " + flag;
				}
			} else {
				errorMessage = "Invalid EventLog command";
			}
			if (errorMessage != null) {
				WriteLine(errorMessage);
				return -1;
			} else {
				return 0;
			}
		}
		#endregion

		#region Eval Get command - download
		/// <summary>
		/// Switches may come anywhere among the values. A valid command has one or two values: a
		/// selector and an optional destination. "get -v File-1" fails because -versions requires
		/// the destination, and "get a b c" fails with excess arguments.
		/// </summary>
		private CommandNode ParseGet(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._Get, EvalGet, lex.TokenContents, lex.LineNumber);
			string word = lex.NextWordOnLine();
			while (!String.IsNullOrEmpty(word)) {
				if (word.StartsWith("#")) {
					lex.RestOfLine();
					word = null;
					break;
				}
				if (String.Equals("-lock", word, StringComparison.OrdinalIgnoreCase)) {
					node.locked = true;
				} else if (String.Equals("-versions", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-v", word, StringComparison.OrdinalIgnoreCase)) {
					node.allVersions = true;
				} else if (String.Equals("-compound", word, StringComparison.OrdinalIgnoreCase)) {
					node.compound = true;
				} else if (String.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
					node.quiet = true;
				} else if (String.Equals("-regex", word, StringComparison.OrdinalIgnoreCase)) {
					node.regex = true;
				} else if (String.Equals("-help", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals(word, "-?")) {
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				} else {
					// ... check for invalid switch
					if (word.StartsWith("-")) {
						errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
						return null;
					}
					// - parameter values
					node.args.Add(word);
				}
				word = lex.NextWordOnLine();
			}
			if (node.args.Count == 0) {
				errorMessage = node.allVersions ? "Syntax error: " + node.name + ": missing handle value" : "Syntax error: " + node.name + ": missing handleOrTitle value";
				return null;
			} else if (node.args.Count == 1 && node.allVersions) {
				errorMessage = "Syntax error: " + node.name + ": missing downloadFolder value";
				return null;
			} else if (node.args.Count > 2) {
				errorMessage = "Syntax error: " + node.name + ": excess arguments";
				return null;
			} else {
				errorMessage = null;
				return node;
			}
		}

		/// <summary>
		/// -compound and -versions pass parsing but are refused here, before any server call.
		/// </summary>
		private int EvalGet(CommandNode node, out string errorMessage) {
			if (!isRunning) { errorMessage = "User abort"; return -1; }
			if (DocuXML == null) {
				errorMessage = "Not logged in";
				SetRegistryForError(node.name);
				return -1;
			}
			if (node.compound) {
				errorMessage = node.name + ": option -compound is not supported";
				SetRegistryForError(node.name);
				return -1;
			}
			if (node.allVersions) {
				errorMessage = node.name + ": option -versions is not supported";
				SetRegistryForError(node.name);
				return -1;
			}
			// ######### single or/and multiple values #########
			string documentSelector = Substitute(node.args[0]).ToString();
			int result;
			string docHandle = documentSelector;
			string prefix;
			// A null result means the selector was taken as a handle, and prefix then holds its
			// class part. Any other result does not fail the command: the selector is then used as
			// a title mask in the current collection.
			errorMessage = CorrectHandle(ref docHandle, out prefix);
			if (errorMessage == null) {
				// The prefix is lower-cased to look it up in ClarifyClasses, and the mapped class
				// is what gets tested against the class lists. A prefix with no entry in the map
				// also falls back to title matching.
				if (DocuXML.ClarifyClasses.ContainsKey(prefix.ToLower())) {
					prefix = DocuXML.ClarifyClasses[prefix.ToLower()];
					HashSet<string> showProp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname" };

					// Limit search to handle
					XmlDocument xmlPropfind = DocuXML.DoPropFind(docHandle, showProp, "0", out _);
					// This depth-0 PROPFIND asking only for handle and displayname serves as an
					// existence check; its content is not used.
					if (xmlPropfind != null) {
						// handle exists
						if (DocuXML.ClassDocument.Contains(prefix)) {
							// handle is a document
							result = GetDocument(node, docHandle, out errorMessage);
						} else if (DocuXML.ClassCollection.Contains(prefix)) {
							result = GetCollection(node, docHandle, null, out errorMessage);
						} else if (DocuXML.ClassMailMessage.Contains(prefix)) {
							result = GetMailMessage(node, docHandle, out errorMessage);
						} else {
							errorMessage = "Do not know how to download object with handle: " + docHandle;
							SetRegistryForError(node.name);
							return -1;
						}
					} else {
						errorMessage = "Object failed PROPFIND (does not exist?); handle: " + docHandle;
						SetRegistryForError(node.name);
						return -1;
					}
				} else {
					result = GetCollection(node, DocuXML.CurrentCollection, documentSelector, out errorMessage);
				}
			} else {
				result = GetCollection(node, DocuXML.CurrentCollection, documentSelector, out errorMessage);
			}
			return result;
		}

		/// <summary>
		/// Lists the members of collectionHandle with a depth-1 PROPFIND and keeps those that pass
		/// the filter. It then resolves one destination for all of them and downloads each one by
		/// its class prefix. Sub-collections recurse with member set to true. A failure does not
		/// stop the loop: messages are joined with newlines, the result variables are still set,
		/// and the call then returns -1.
		/// </summary>
		private int GetCollection(CommandNode node, string collectionHandle, string mask, out string errorMessage, bool member = false) {
			HashSet<string> showProp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "document" };

			XmlDocument xmlPropfind = DocuXML.DoPropFind(collectionHandle, showProp, "1", out _);
			if (xmlPropfind == null) {
				errorMessage = node.name + ": Object not found for handle \"" + collectionHandle + "\"";
				SetRegistryForError(node.name);
				return -1;
			}
			// multiple
			List<DSObj> colEntries, lstDownloadEntries = new List<DSObj>();
			// A message set here together with a list is kept, later failures are appended to it,
			// and on its own it makes the call return -1.
			colEntries = DocuXML.ParsePropfind(xmlPropfind, out errorMessage);
			if (colEntries != null) {
				if (String.IsNullOrEmpty(mask)) {
					foreach (DSObj dsObj in colEntries) {
						// The depth-1 response includes the collection itself, which is skipped by
						// comparing handles.
						if (collectionHandle != dsObj.Handle) {
							lstDownloadEntries.Add(dsObj);
						}
					}

				} else {
					foreach (DSObj dsObj in colEntries) {
						// With a mask, entries equal to CurrentCollection are skipped. Titles are
						// matched by RegexMatch under -regex and by WinMatch otherwise.
						if (String.IsNullOrEmpty(DocuXML.CurrentCollection) || (DocuXML.CurrentCollection != dsObj.Handle)) {
							if (node.regex ? RegexMatch(mask, dsObj.Title) : WinMatch(mask, dsObj.Title)) {
								lstDownloadEntries.Add(dsObj);
							}
						}
					}
				}
			}
			if (lstDownloadEntries.Count == 0) {
				// An empty member collection has nothing to download, which is no failure of its parent's get.
				if (member) { errorMessage = null; return 0; }
				errorMessage = node.name + ": Object not found with title matching \"" + mask + "\"";
				SetRegistryForError(node.name);
				return -1;
			}

			Int32 nGood = 0;
			ArrayList handles = new ArrayList();
			string destPath;
			// The match count is passed on so that, when several items are downloaded, a rooted
			// destination is always treated as a folder.
			if (DecodeDest(node, lstDownloadEntries.Count, out destPath, out string filename, out errorMessage) != 0) {
				return -1;
			}
			foreach (DSObj dsObj in lstDownloadEntries) {
				// The class prefix is the text before the first '-', so "File-12" gives "File".
				// Unlike EvalGet, this prefix is not mapped through ClarifyClasses.
				string[] parts = dsObj.Handle.Split('-');
				string prefix = parts[0];
				Int32 result;
				string errmsg;
				if (DocuXML.ClassDocument.Contains(prefix)) {
					// handle is a document
					result = GetDocument(node, dsObj.Handle, out errmsg);
				} else if (DocuXML.ClassCollection.Contains(prefix)) {
					result = GetCollection(node, dsObj.Handle, null, out errmsg, true);
				} else if (DocuXML.ClassMailMessage.Contains(prefix)) {
					result = GetMailMessage(node, dsObj.Handle, out errmsg);
				} else {
					// don't know what to do with this handle
					errmsg = "Do not know how to download object with handle: " + dsObj.Handle;
					result = -1;
				}
				// Each failing item with a message adds one line to errorMessage. Other items
				// count toward nGood and have their handles recorded.
				if (result != 0 && !String.IsNullOrEmpty(errmsg)) {
					if (String.IsNullOrEmpty(errorMessage)) {
						errorMessage = String.Empty;
					} else {
						errorMessage += "\n";
					}
					errorMessage += errmsg;
				} else {
					// increment stuff
					nGood++;
					handles.Add(dsObj.Handle);
				}
			}
			// Download gives single and multiple answer
			DSResultCount = nGood;
			if (nGood > 0) {
				DSResultHandle = (string[])handles.ToArray(typeof(string));
				// The handle is passed by ref, so the stored first handle may be rewritten before
				// it goes into DSObject.
				CorrectHandle(ref DSResultHandle[0], out Int32 handleIndex);
				SetVariable("DSHandle", handleIndex);
				SetVariable("DSObject", DSResultHandle[0]);
				if (!node.quiet) {
					Write("File(s) downloaded to: ");
					WriteLine(destPath);

					Write("Result handle: ");
					WriteLine(DSResultHandle[0]);
				}
			} else {
				DSResultHandle = null;
				SetVariable("DSHandle", -1);
				SetVariable("DSObject", String.Empty);
				if (!node.quiet) {
					Write("File(s) downloaded to: ");
					WriteLine(destPath);
				}
			}
			// Downloads that failed are reported after the results of those that succeeded are kept.
			if (!String.IsNullOrEmpty(errorMessage)) {
				SetRegistryForError(node.name);
				return -1;
			}
			SetRegistryClear(node.name);
			errorMessage = null;
			return 0;
		}

		/// <summary>
		/// Reads the document's properties at depth 0 and picks a local file name. It asks the user
		/// to confirm when prompting is on or when an existing file would be overwritten. It then
		/// hands the download to DocuXML.DoGet, passing the -lock flag.
		/// </summary>
		private int GetDocument(CommandNode node, string documentHandle, out string errorMessage) {
			HashSet<string> showProp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "document", "getcontentlength" };

			XmlDocument xmlPropfind = DocuXML.DoPropFind(documentHandle, showProp, "0", out _);
			if (xmlPropfind == null) {
				errorMessage = node.name + ": Object not found for handle \"" + documentHandle + "\"";
				SetRegistryForError(node.name);
				return -1;
			}
			List<DSObj> docList = DocuXML.ParsePropfind(xmlPropfind, out errorMessage);
			if (docList == null || docList.Count == 0) {
				errorMessage = node.name + ": Do not understand server response to PROPFIND for handle \"" + documentHandle + "\": " + errorMessage;
				SetRegistryForError(node.name);
				return -1;
			}
			DSObj doc = docList[0];

			string wantedName;
			// The "document" property supplies the name when it is not empty; otherwise the title
			// does. Both go through CleanFilename.
			if (doc.properties.ContainsKey("document") && !String.IsNullOrEmpty(doc.properties["document"])) {
				wantedName = CleanFilename(doc.properties["document"]);
			} else {
				wantedName = CleanFilename(doc.Title);
			}

			// DecodeDest runs again for every document, with a count of 1, even inside a
			// collection download. So a rooted destination that has an extension is read as a full
			// file path here.
			int result = DecodeDest(node, 1, out string dir, out string filename, out errorMessage);
			if (result != 0) {
				return result;
			}
			string dest;
			// With "getname" at 0, the file name is the one given on the command line, or the
			// chosen name when none was given, joined to the folder. With any other value, the
			// destination is the folder path itself.
			if (GetRegistryInt("getname") == 0) {
				if (String.IsNullOrEmpty(filename)) {
					dest = System.IO.Path.Combine(dir, wantedName);
				} else {
					dest = System.IO.Path.Combine(dir, filename);
				}
			} else {
				dest = dir;
			}

			if (!node.quiet) {
				WriteTimestamp();
				Write("Downloading item: ");
				WriteLine(Path.GetFileName(dest));
			}
			// No and Cancel both return -1 and differ only in their message. Inside a collection
			// download either one just adds a line, and the loop goes on.
			if (PromptEnabled) {
				DialogResult dlgResult = new ConfirmationDialog {
					Alert = "Download this file:",
					Detail = dest,
					ObjectHandle = null,
					ConfirmLabel = "Download",
				}. ShowDialog();
				if (dlgResult == System.Windows.Forms.DialogResult.No) {
					errorMessage = "User skipped download.";
					if (!node.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				} else if (dlgResult == System.Windows.Forms.DialogResult.Cancel) {
					errorMessage = "User aborted download(s). ";
					if (!node.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				}
			}
			// An existing file triggers a question only when ParamDownloadClashPrompt is non-zero;
			// at 0 the download proceeds without asking.
			if (System.IO.File.Exists(dest) && ParamDownloadClashPrompt!=0) {
				DialogResult dlgResult = new ConfirmationDialog {
					Alert = "File already exists:",
					Detail = dest,
					ObjectHandle = null,
					ConfirmLabel = "Overwrite",
				}. ShowDialog();
				if (dlgResult == System.Windows.Forms.DialogResult.No) {
					errorMessage = "Download skipped. Item already exists and user skipped overwrite.";
					if (!node.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				} else if (dlgResult == System.Windows.Forms.DialogResult.Cancel) {
					errorMessage = "Download aborted. Item already exists and user aborted download(s)";
					if (!node.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				}
			}
			// A null or empty result from DoGet counts as failure, and its errorMessage is passed
			// up unchanged.
			if (String.IsNullOrEmpty(DocuXML.DoGet(doc.Handle, dest, node.locked, out errorMessage))) {
				return -1;
			}
			errorMessage = null;
			return 0;
		}
		#endregion

		#region Eval Get messages as .MSG files
		/// <summary>
		/// Builds a .msg file with MsgKit from the message's PROPFIND properties. Each attachment
		/// is downloaded into a temporary folder inside the destination, named after the message
		/// handle, and then attached. After saving, the temporary files and the folder are removed.
		/// </summary>
		private int GetMailMessage(CommandNode commandNode, string mailMessageHandle, out string errorMessage) {
			HashSet<string> showProp = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"handle",
				"displayname",
				"messageID",
				"from",
				"to",
				"cc",
				"subject",
				"replyTo",
				"inReplyTo",
				"contentType",
				"postedDate",
				"received",
				"headers",
				"children",
				"body"
			};

			// The destination is resolved, and created if missing, before the server is queried.
			Int32 result = DecodeDest(commandNode, 1, out string destPath, out string filename, out errorMessage);
			if (result != 0) {
				return result;
			}
			// Temporary directory for attachments
			string mailtmp = System.IO.Path.Combine(destPath, mailMessageHandle);

			XmlDocument xmlPropfind = DocuXML.DoPropFind(mailMessageHandle, showProp, "infinity", out _);
			if (xmlPropfind == null) {
				errorMessage = commandNode.name + ": Object not found for handle \"" + mailMessageHandle + "\"";
				SetRegistryForError(commandNode.name);
				return -1;
			}
			// Only propstats with a 200 status are read. Each one builds a new Email, so when
			// several match, the last one read is the one saved.
			XmlNodeList propstatList = xmlPropfind.SelectNodes("descendant::propstat[status='HTTP/1.1 200 OK']");
			MsgKit.Email email = null;
			foreach (XmlNode propstat in propstatList) {
				try {
					// From
					string from = GetPropValue(propstat, "from");
					// Subject
					string subject = GetPropValue(propstat, "subject");
					// The from value serves as both the sender's address and display name.
					email = new MsgKit.Email(new MsgKit.Sender(from, from, MsgKit.Enums.AddressType.Smtp, MsgKit.Enums.MessageFormat.TextAndHtml, false, true), subject);
					// Generate suggested filename if no filename given on the command-line
					string displayname = GetPropValue(propstat, "displayname");
					// displayname supplies the file name only when none came from the command
					// line.
					if (!String.IsNullOrEmpty(displayname) && String.IsNullOrEmpty(filename)) {
						filename = CleanFilename(displayname);
					}
					// MessageID
					string messageID = GetPropValue(propstat, "messageID");
					email.InternetMessageId = messageID;
					// Reply-To
					string replyTo = GetPropValue(propstat, "replyTo");
					if (!String.IsNullOrEmpty(replyTo)) {
						email.ReplyToRecipients.AddRecipient(replyTo, replyTo, MsgKit.Enums.AddressType.Unknown, MsgKit.Enums.RecipientType.To, MsgKit.Enums.MapiObjectType.MAPI_MAILUSER, MsgKit.Enums.RecipientRowDisplayType.MessagingUser);
					}
					// InReplyTo
					string inReplyTo = GetPropValue(propstat, "inReplyTo");
					if (!String.IsNullOrEmpty(inReplyTo)) {
						email.InReplyToId = inReplyTo;
					}
					// Sent / Posted Date
					string statSent = GetPropValue(propstat, "postedDate");
					if (!String.IsNullOrEmpty(statSent) && DateTime.TryParse(statSent, out DateTime sent)) {
						email.SentOn = sent;
					}
					// Received
					string statReceived = GetPropValue(propstat, "received");
					if (!String.IsNullOrEmpty(statReceived) && DateTime.TryParse(statReceived, out DateTime received)) {
						email.ReceivedOn = received;
					}
					// Body
					string msgBodyText = GetPropValue(propstat, "body");
					if (!String.IsNullOrEmpty(msgBodyText)) {
						// A body starting with "<" is stored as HTML; any other body is stored as
						// plain text.
						if (msgBodyText.StartsWith("<")) {
							email.BodyHtml = msgBodyText;
						} else {
							email.BodyText = msgBodyText;
						}
					}
					// Additional Recipients
					XmlNode toNodes = propstat.SelectSingleNode("./prop/to");
					if (toNodes != null) {
						foreach (XmlNode to in toNodes.SelectNodes("value")) {
							email.Recipients.AddTo(to.InnerText, "", MsgKit.Enums.AddressType.Smtp, MsgKit.Enums.MapiObjectType.MAPI_MAILUSER, MsgKit.Enums.RecipientRowDisplayType.MessagingUser);
						}
					}
					XmlNode ccNodes = propstat.SelectSingleNode("./prop/cc");
					if (ccNodes != null) {
						foreach (XmlNode cc in ccNodes.SelectNodes("value")) {
							email.Recipients.AddCc(cc.InnerText, "", MsgKit.Enums.AddressType.Smtp, MsgKit.Enums.MapiObjectType.MAPI_MAILUSER, MsgKit.Enums.RecipientRowDisplayType.MessagingUser);
						}
					}
					// Headers
					XmlNode headerNodes = propstat.SelectSingleNode("./prop/headers");
					if (headerNodes != null) {
						email.TransportMessageHeaders = new MsgKit.Mime.Header.MessageHeader();
						foreach (XmlNode header in headerNodes.SelectNodes("value")) {
							// Each header is split at its first colon, so "Subject: a:b" gives
							// "Subject" and "a:b". A value with no colon throws, and the catch
							// below records the error.
							string[] name_value_pair = header.InnerText.Split(new char[] { ':' }, 2);
							email.TransportMessageHeaders.SetHeaderValue(name_value_pair[0].Trim(), name_value_pair[1].Trim());
						}
					}
				} catch (Exception e) {
					// Errors from property reading are collected, separated by commas. The Email
					// keeps whatever was set before the failure.
					if (String.IsNullOrEmpty(errorMessage)) {
						errorMessage = e.Message;
					} else {
						errorMessage += ", " + e.Message;
					}
				}
			}
			// Without a propstat that could be read there is no message to save.
			if (email == null) {
				errorMessage = commandNode.name + ": Do not understand server response to PROPFIND for handle \"" + mailMessageHandle + "\": " + errorMessage;
				SetRegistryForError(commandNode.name);
				return -1;
			}
			// A property that could not be read leaves the message incomplete: it is saved, then reported.
			string propertyErrors = errorMessage;
			// The extension test is case-sensitive, so "mail.MSG" becomes "mail.MSG.msg". With no
			// file name from either source, the name becomes just ".msg".
			string extension = Path.GetExtension(filename);
			if (String.IsNullOrEmpty(extension) || !extension.Equals(".msg")) {
				filename += ".msg";
			}
			string dest = Path.Combine(destPath, filename);

			if (!commandNode.quiet) {
				WriteTimestamp();
				Write("Downloading item: ");
				WriteLine(Path.GetFileName(dest));
			}
			if (PromptEnabled) {
				DialogResult dlgResult = new ConfirmationDialog {
					Alert = "Download this file:",
					Detail = dest,
					ObjectHandle = null,
					ConfirmLabel = "Download",
				}.ShowDialog();
				if (dlgResult == System.Windows.Forms.DialogResult.No) {
					errorMessage = "User skipped download.";
					if (!commandNode.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				} else if (dlgResult == System.Windows.Forms.DialogResult.Cancel) {
					errorMessage = "User aborted download(s).";
					if (!commandNode.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				}
			}
			if (File.Exists(dest) && ParamDownloadClashPrompt!=0) {
				DialogResult dlgResult = new ConfirmationDialog {
					Alert = "File already exists:",
					Detail = dest,
					ObjectHandle = null,
					ConfirmLabel = "Overwrite"
				}.ShowDialog();
				if (dlgResult == System.Windows.Forms.DialogResult.No) {
					errorMessage = "Download skipped. Item already exists and user skipped overwrite.";
					if (!commandNode.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				} else if (dlgResult == System.Windows.Forms.DialogResult.Cancel) {
					errorMessage = "Download aborted. Item already exists and user aborted download(s)";
					if (!commandNode.quiet) {
						WriteTimestamp();
						WriteLine(errorMessage);
					}
					return -1;
				}
				// Once the user confirms, the old file is deleted before the new one is saved.
				File.Delete(dest);
			}
			// DecodeDest normally created this folder already; it is checked again before the
			// temporary folder is placed inside it.
			if (!Directory.Exists(destPath)) {
				// Directory does not exists, auto-create
				try {
					Directory.CreateDirectory(destPath);
				} catch (Exception e) {
					errorMessage = commandNode.name + ": Cannot create destination directory \"" + destPath + "\": " + e.Message;
					SetRegistryForError(commandNode.name);
					return -1;
				}
			}
			if (!System.IO.Directory.Exists(mailtmp)) {
				try {
					System.IO.Directory.CreateDirectory(mailtmp);
				} catch (Exception e) {
					errorMessage = commandNode.name + ": Cannot create temporary directory \"" + mailtmp + "\": " + e.Message;
					SetRegistryForError(commandNode.name);
					return -1;
				}
			}
			// Iterate over attachments; separate loop needed because MsgKit only allows attachments from temporary files.
			List<string> temporaryAttachmentPaths = new List<string>();
			foreach (XmlNode propstat in propstatList) {
				XmlNode children = propstat.SelectSingleNode("./prop/children");
				if (children != null) {
					foreach (XmlNode child in children.SelectNodes("dsref")) {
						// Each dsref child supplies the attachment's handle and, after
						// CleanFilename, the temporary file's name within mailtmp.
						string attachmentHandle = child.Attributes["handle"].Value;
						string displayname = CleanFilename(child.SelectSingleNode("displayname").InnerText);
						string attachment = Path.Combine(mailtmp, displayname);
						if (String.IsNullOrEmpty(DocuXML.DoGet(attachmentHandle, attachment, false, out errorMessage))) {
							// The temporary attachment files and their folder go as they do after a save. Dispose
							// closes the attachments added; with none, MsgKit's Dispose throws.
							if (temporaryAttachmentPaths.Count > 0)
								email.Dispose();
							System.IO.File.Delete(attachment);
							temporaryAttachmentPaths.ForEach(System.IO.File.Delete);
							// The non-recursive delete succeeds only when the folder is empty
							// after the removals above.
							System.IO.Directory.Delete(mailtmp, false);
							return -1;
						}
						// Attachments are added by file path, so the temporary files must stay on
						// disk until Save and Dispose.
						email.Attachments.Add(attachment, -1, false, "");
						temporaryAttachmentPaths.Add(attachment);
					}
				}
			}

			// The Email is disposed before the temporary files are deleted, so the attachments it
			// holds are closed by then.
			email.Save(dest);
			email.Dispose();
			email = null;
			foreach (string temporaryAttachmentPath in temporaryAttachmentPaths) {
				System.IO.File.Delete(temporaryAttachmentPath);
			}
			System.IO.Directory.Delete(mailtmp, false);
			// Property errors gathered earlier are reported now. The saved file stays on disk even
			// though the call returns -1.
			errorMessage = propertyErrors;
			if (errorMessage != null) {
				SetRegistryForError(commandNode.name);
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Returns the InnerText of the prop/propName child of the propstat, or null when that
		/// child is absent.
		/// </summary>
		private string GetPropValue(XmlNode propstat, string propName) {
			XmlNode propNode = propstat.SelectSingleNode("./prop/" + propName);
			return propNode==null ? null : propNode.InnerText;
		}
		#endregion

		/// <summary>
		/// Splits args[1] into destDir and filename, defaulting to the current directory with no
		/// file name, and creates destDir when missing. For example, "C:\out\" gives C:\out with no
		/// file, and "C:\out\a.pdf" with one match gives C:\out and a.pdf. "sub\a.pdf" gives
		/// cwd\sub and a.pdf, and "sub" gives cwd\sub with no file.
		/// </summary>
		private int DecodeDest(CommandNode node, Int32 matchCount, out string destDir, out string filename, out string errorMessage) {
			destDir = Directory.GetCurrentDirectory();
			filename = node.args.Count > 1 ? Substitute(node.args[1]).ToString() : null;
			if (!String.IsNullOrEmpty(filename)) {
				if (Path.IsPathRooted(filename)) {
					string[] destAr = filename.Split('\\');
					if (String.IsNullOrEmpty(destAr[destAr.Length - 1])) {
						// A trailing backslash leaves an empty last element, and rejoining the
						// rest drops it. Only backslashes are recognised as separators here.
						destDir = String.Join("\\", destAr.Take(destAr.Length - 1).ToArray());
						filename = null;
					} else if (matchCount > 1) {
						destDir = filename;
						filename = null;
					} else if (!String.IsNullOrEmpty(Path.GetExtension(filename))) {
						destDir = Path.GetDirectoryName(filename);
						filename = Path.GetFileName(filename);
					} else {
						destDir = filename;
						filename = null;
					}
				} else {
					// Relative
					if (!String.IsNullOrEmpty(Path.GetExtension(filename))) {
						destDir = Path.Combine(destDir, Path.GetDirectoryName(filename));
						filename = Path.GetFileName(filename);
					} else {
						destDir = Path.Combine(destDir, filename);
						filename = null;
					}
				}
			}
			if (!Directory.Exists(destDir)) {
				// Make directory
				try {
					Directory.CreateDirectory(destDir);
				} catch (Exception e) {
					errorMessage = node.name + ": Cannot create destination directory \"" + destDir + "\": " + e.Message;
					SetRegistryForError(node.name);
					return -1;
				}
			}
			errorMessage = null;
			return 0;
		}

		/// <summary>
		/// Replaces characters that Windows forbids in file names, one for one: / \ | become -, :
		/// becomes ;, &lt; &gt; become ( ), * ? become +, and " becomes '.
		/// </summary>
		private string CleanFilename(string dirty) {
			return dirty
				.Replace("/", "-")
				.Replace(@":", @";")
				.Replace("|", "-")
				.Replace("<", "(")
				.Replace(">", ")")
				.Replace("*", "+")
				.Replace("?", "+")
				.Replace("\\", "-")
				.Replace("\"", "'")
				;
		}

        #region Eval GetHandle command
        /// <summary>
        /// Accepts exactly one handle value plus an optional -quiet. A second value or any other
        /// option is a syntax error.
        /// </summary>
        private CommandNode ParseGetHandle(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._GetHandle, EvalGetHandle, lex.TokenContents, lex.LineNumber);
			string word = lex.NextWordOnLine();
			while (!String.IsNullOrEmpty(word)) {
				if (word.StartsWith("#")) {
					lex.RestOfLine();
					word = null;
					break;
				}
				if (String.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
					node.quiet = true;
				} else if (String.Equals("-help", word, StringComparison.OrdinalIgnoreCase) || String.Equals("-h", word, StringComparison.OrdinalIgnoreCase) || String.Equals(word, "-?")) {
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				} else {
					// ... check for invalid switch
					if (word.StartsWith("-")) {
						errorMessage = "Syntax error: " + node.name + ": do not understand option: " + word;
						return null;
					}
					// - parameter values
					if (node.args.Count == 0) {
						node.args.Add(word);
					} else {
						errorMessage = "Syntax error: " + node.name + ": excess arguments";
						return null;
					}
				}
				word = lex.NextWordOnLine();
			}
			if (node.args.Count == 0) {
				errorMessage = "Syntax error: " + node.name + ": missing handle value";
				return null;
			}
			errorMessage = null;
			return node;
		}

		/// <summary>
		/// TranslateHandle may rewrite the handle and supplies its index. On success, DSHandle and
		/// DSObject are set with no server request made in this method.
		/// </summary>
		private int EvalGetHandle(CommandNode node, out string errorMessage) {
			if (!isRunning) { errorMessage = "User abort"; return -1; }
			if (DocuXML == null) {
				errorMessage = "Not logged in";
				SetRegistryForError(node.name);
				return -1;
			}
			// ######### single or/and multiple values #########
			string handle = Substitute(node.args[0]).ToString();
			errorMessage = TranslateHandle(ref handle, out int handleIndex);
			if (errorMessage != null) {
				errorMessage = node.name + ": " + errorMessage;
				SetRegistryForError(node.name);
				return -1;
			}
			SetVariable("DSHandle", handleIndex);
			SetVariable("DSObject", handle);
			if (!node.quiet) {
				Write("Result handle: ");
				WriteLine(handle);
			}
			SetRegistryClear(node.name);
			errorMessage = null;
			return 0;
		}
        #endregion
    }
}
