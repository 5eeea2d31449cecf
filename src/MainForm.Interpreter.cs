using System;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace DorsaZo {
	public partial class MainForm : Form {
		/// <summary>
		/// Handle a newly-typed script.  
		/// Parse, validate and create an execution tree if there are no issues.
		/// </summary>
		bool Parse(string text, int startingLineNumber, out int lineNumber) {
			string errorMessage;
			TextReader tr = new StringReader(text);
			lex = new Lexer(tr, startingLineNumber);
			commands = new List<CommandNode>();
			labels = new Dictionary<string, int>();
			lineNumber = startingLineNumber;
			bool parseOk = true;

			try {
				// isRunning is checked on every token, so an abort made during
				// Application.DoEvents stops parsing at the next command.
				while (isRunning && lex.Next()) {
					CommandNode node;
					switch (lex.Token) {
					case TokenType.Label:
						node = ParseLabel(out errorMessage);
						break;
					case TokenType._AddMember:
						node = ParseAddMember(out errorMessage);
						break;
					case TokenType._CD:
						node = ParseCD(out errorMessage);
						break;
					case TokenType._Clearcache:
						node = ParseClearcache(out errorMessage);
						break;
					case TokenType._CLS:
						node = ParseCLS(out errorMessage);
						break;
					case TokenType._Copy:
						node = ParseCopy(out errorMessage);
						break;
					case TokenType._CreateGroup:
						node = ParseCreateGroup(out errorMessage);
						break;
					case TokenType._CreateUser:
						node = ParseCreateUser(out errorMessage);
						break;
					case TokenType._Delete:
						node = ParseDelete(out errorMessage);
						break;
					case TokenType._DeleteGroup:
						node = ParseDeleteGroup(out errorMessage);
						break;
					case TokenType._DeleteUser:
						node = ParseDeleteUser(out errorMessage);
						break;
					case TokenType._Dir:
						node = ParseDir(out errorMessage);
						break;
					case TokenType._Disown:
						node = ParseDisown(out errorMessage);
						break;
					case TokenType._Echo:
						node = ParseEcho(out errorMessage);
						break;
					case TokenType._Edit:
						node = ParseEdit(out errorMessage);
						break;
					case TokenType._Errordlg:
						node = ParseErrordlg(out errorMessage);
						break;
					case TokenType._Eventlog:
						node = ParseEventlog(out errorMessage);
						break;
					case TokenType._Exec:
						node = ParseExec(out errorMessage);
						break;
					case TokenType._Exit:
						node = ParseExit(out errorMessage);
						break;
					case TokenType._Get:
						node = ParseGet(out errorMessage);
						break;
					case TokenType._GetHandle:
						node = ParseGetHandle(out errorMessage);
						break;
					case TokenType._GetParam:
						node = ParseGetParam(out errorMessage);
						break;
					case TokenType._GetProps:
						node = ParseGetProps(out errorMessage);
						break;
					case TokenType._GetSchema:
						node = ParseGetSchema(out errorMessage);
						break;
					case TokenType._Goto:
						node = ParseGoto(out errorMessage);
						break;
					case TokenType._Help:
						node = ParseHelp(out errorMessage);
						break;
					case TokenType._History:
						node = ParseHistory(out errorMessage);
						break;
					case TokenType._If:
						node = ParseIf(out errorMessage);
						break;
					case TokenType._Then:
						// A Then token only links to the pending If, so it is consumed without
						// producing a node.
						if (PendingIf == null) {
							lineNumber = lex.LineNumber;
							ReportError(lineNumber, "Then clause without preceding If clause");
							return false;
						}
						continue;
					case TokenType._LCD:
						node = ParseLCD(out errorMessage);
						break;
					case TokenType._LDir:
						node = ParseLDir(out errorMessage);
						break;
					case TokenType._Let:
						node = ParseLet(out errorMessage);
						break;
					case TokenType._Lineage:
						node = ParseLineage(out errorMessage);
						break;
					case TokenType._ListRenditions:
						node = ParseListRenditions(out errorMessage);
						break;
					case TokenType._Lock:
						node = ParseLock(out errorMessage);
						break;
					case TokenType._Login:
						node = ParseLogin(out errorMessage);
						break;
					case TokenType._Logout:
						node = ParseLogout(out errorMessage);
						break;
					case TokenType._LOpen:
						node = ParseLOpen(out errorMessage);
						break;
					case TokenType._Mapserver:
						node = ParseMapServer(out errorMessage);
						break;
					case TokenType._Mkdir:
						node = ParseMkdir(out errorMessage);
						break;
					case TokenType._Move:
						node = ParseMove(out errorMessage);
						break;
					case TokenType._NewVersion:
						node = ParseNewVersion(out errorMessage);
						break;
					case TokenType._Open:
						node = ParseOpen(out errorMessage);
						break;
					case TokenType._Pause:
						node = ParsePause(out errorMessage);
						break;
					case TokenType._Progress:
						node = ParseProgress(out errorMessage);
						break;
					case TokenType._Prompt:
						node = ParsePrompt(out errorMessage);
						break;
					case TokenType._Put:
						node = ParsePut(out errorMessage);
						break;
					case TokenType._RemoveMember:
						node = ParseRemoveMember(out errorMessage);
						break;
					case TokenType._RemoveProps:
						node = ParseRemoveProps(out errorMessage);
						break;
					case TokenType._Rename:
						node = ParseRename(out errorMessage);
						break;
					case TokenType._Replicate:
						node = ParseReplicate(out errorMessage);
						break;
					case TokenType._ResumeOnError:
						node = ParseResumeOnError(out errorMessage);
						break;
					case TokenType._Search:
						node = ParseSearch(out errorMessage);
						break;
					case TokenType._SetAccess:
						node = ParseSetAccess(out errorMessage);
						break;
					case TokenType._SetParam:
						node = ParseSetParam(out errorMessage);
						break;
					case TokenType._SetProps:
						node = ParseSetProps(out errorMessage);
						break;
					case TokenType._StatusCheck:
						node = ParseStatusCheck(out errorMessage);
						break;
					case TokenType._SwitchTo:
						node = ParseSwitchTo(out errorMessage);
						break;
					case TokenType._Tree:
						node = ParseTree(out errorMessage);
						break;
					case TokenType._Unlock:
						node = ParseUnlock(out errorMessage);
						break;
					case TokenType._UnMapServer:
						node = ParseUnMapServer(out errorMessage);
						break;
					case TokenType._UpdateSchema:
						node = ParseUpdateSchema(out errorMessage);
						break;
					case TokenType._WebLogin:
						node = ParseWebLogin(out errorMessage);
						break;
					case TokenType._WriteLog:
						node = ParseWriteLog(out errorMessage);
						break;
					case TokenType.Comment:
						continue;
					default:
						lineNumber = lex.LineNumber;
						ReportError(lineNumber, "Syntax error");
						return false;
					} //switch
					if (node != null) {
						if (PendingIf == null) {
							commands.Add(node);
						} else {
							// While an If is pending, the next parsed command becomes its
							// then-clause. The If node is what goes into commands, not the command
							// itself.
							PendingIf.thenClause = node;
							commands.Add(PendingIf);
							PendingIf = null;
						}
						node = null;
					} else {   // ParseMethod didn't like something about the verb or its parameters
						lineNumber = lex.LineNumber;
						ReportError(lineNumber, errorMessage);
						return false;
					}
					// This keeps the window responsive during long parses and lets the user clear
					// isRunning.
					Application.DoEvents();
				} //while
			} catch (ParseException pe) {
				errorMessage = pe.Message;
				lineNumber = lex.LineNumber;
				ReportError(lineNumber, errorMessage);
				parseOk = false;
			} catch (Exception exc) {
				errorMessage = exc.Message;
				lineNumber = lex.LineNumber;
				ReportError(lineNumber, errorMessage); 
				parseOk = false;
			}
			// On success this reports the lexer's final line, so the caller can continue numbering
			// from there.
			lineNumber = lex.LineNumber;
			return parseOk;
		} //Parse()

		/// <summary>
		/// Evaluate (interpret/execute) the previously-created tree
		/// </summary>
		/// <returns></returns>
		int Eval(out int lineNumber) {
			int exitCode = 0;												//	Means, succeeded!
			lineNumber = 1;
			string errorMessage;
			int gotoLabel;

			//	Execution
			for (int i = 0; isRunning && i < commands.Count; i++) {
				CommandNode node = commands[i];
				lineNumber = node.lineNumber;
				EchoCommand(node);
				Application.DoEvents();
				// Goto and If evals are not inside the try below, so an exception from them leaves
				// Eval.
				if (node.type == TokenType._Goto) {
					gotoLabel = node.eval(node, out errorMessage);
					if (gotoLabel < 0) {
						exitCode = -1;
					} else {
						// gotoLabel is an index into commands, not a script line number.
						i = gotoLabel - 1;								// when we go back to the top of the loop, i will be incremented, so we're be at the right index for the labelled command 
						continue;
					}
				} else if (node.type == TokenType._If) {
					int result = node.eval(node, out errorMessage);
					// A result of 0 lets the next command run normally, and 1 skips it. Anything
					// else counts as a failed If: its command is skipped and the failure reported.
					if (result == 0) {
						//	All this If does is skip the next command.  It'll still get used, in the context of the preceding If
						continue;
					} else if (result == 1) {
						i++;															//skip next command
						continue;
					} else {
						exitCode = -101;
						i++;
					}
				} else if (node.eval != null) {
					try {
						// exitCode is overwritten by each command. With ResumeOnError, the value
						// returned reflects the last command run, not the worst one.
						exitCode = node.eval(node, out errorMessage);
					} catch (NotImplementedException) {
						errorMessage = "Not Implemented";
						exitCode = -99;
					} catch (Exception exc) {
						errorMessage = exc.Message;
						exitCode = -100;
					}

				} else {
					string cmdName = node.type.ToString();
					if (cmdName.StartsWith("_")) {
						cmdName = cmdName.Substring(1);     // Skip the underscore at the beginning
					}
					errorMessage = "Implementation missing for " + cmdName + " at " + lineNumber;
					exitCode = -1;
				}
				// Unless ResumeOnError is set, the first failing command ends the run, and the
				// remaining commands are not executed.
				if (exitCode != 0) { // oops.  Report the error, and end the run
					ReportError(lineNumber, errorMessage);
					if (!this.ResumeOnError) {
						break;
					}
				}
			}
			// The printed value comes from Environment.ExitCode, not from exitCode, which is 0
			// here.
			if (exitCode == 0) {
				Write("ExitCode=");
				int c = Environment.ExitCode;		// This is either the value 0, or the Exit statements value.
				WriteLine(c.ToString());
			}
			if (diagnosticStream != null) {
				diagnosticStream.Write(System.DateTime.Now.ToString("HH:mm:ss.fff "));
				diagnosticStream.WriteLine("Leaving Eval() with " + exitCode);
				diagnosticStream.Flush();
			}
			return exitCode;
		} //Eval()

		/// <summary>
		/// Create an entry in the console output describing an error.
		/// </summary>
		/// <param name="lineNumber"></param>
		/// <param name="errorMessage"></param>
		void ReportError(int lineNumber, string errorMessage) {
			ErrorMode(true);
			// Script line numbers are 1-based, while the text box numbers its lines from 0.
			int lineStart = TextScript.GetFirstCharIndexFromLine(lineNumber - 1);
			int lineEnd = TextScript.Text.IndexOf(Environment.NewLine, lineStart);
			// The last line has no trailing newline, so it ends at the end of the text.
			if (lineEnd < 0) {
				lineEnd = TextScript.Text.Length;
			}
			Write($"{lineNumber:0}: ");
			WriteLine(TextScript.Text.Substring(lineStart, lineEnd-lineStart));
			if (errorMessage == null) {
				WriteLine("(no message)");
			} else {
				WriteLine(errorMessage);
			}
			ErrorMode(false);
			// The caret is placed at the end of the failing line so that the line is scrolled into
			// view.
			TextScript.Select(lineEnd, 0); 
			TextScript.ScrollToCaret();
			TextScript.Focus();
			Application.DoEvents();
			// ErrorCount grows by one per call, including parse errors and each failure resumed
			// under ResumeOnError.
			ErrorCount++;
		} //ReportError()

		/// <summary>
		/// Given a handle, check that it exists.  While we're doing that, clarify the object class and return the index.
		/// 
		/// This is one of these 'should be static' functions, since what we do doesn't depend on a session object.  
		/// However, it'll fail if a session actually pointed us at a different 'ClarifyClasses' for which we might one day need information.
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="handleClass"></param>
		/// <param name="handleIndex"></param>
		/// <returns></returns>
		static public string CorrectHandle(in ObrefenHttpXML DocuXML, ref string handle, out string handleClass, out int handleIndex) {
			// Try the numeric short forms.  These are not quite catered for in ClarifyClasses

			Match m = LooksLikeCollectionShorthand.Match(handle);
			// The collection shorthand is accepted without a class lookup. Everything after the
			// first character must parse as an int, so a match whose tail is 42 becomes
			// "Collection-42".
			if (m.Success) {
				handleClass = "Collection";
				handleIndex = int.Parse(handle.Substring(1));
				handle = handleClass + "-" + handleIndex;
				return null;
			}
			m = LooksLikeFileShorthand.Match(handle);
			if (m.Success) {
				// The file shorthand is rewritten to "File-" plus its tail, then validated against
				// the full handle pattern.
				var tempHandle = "File-" + handle.Substring(1);
				m = LooksLikeHandle.Match(tempHandle);
				if (!m.Success) {
					handleClass = null;
					handleIndex = 0;
					return "Not a handle: " + handle;
				} else {
					handle = tempHandle;
				}
			} else {
				m = LooksLikeHandle.Match(handle);
			}
			if (!m.Success) {
				handleClass = null;
				handleIndex = 0;
				return "Not a handle: " + handle;
			}
			handleClass = m.Groups[1].Value;
			handleIndex = int.Parse(m.Groups[2].Value);
			// Without a session the handle keeps its spelling, and class and index are still
			// extracted. The call counts as success.
			if (DocuXML != null && DocuXML.ClarifyClasses != null) {
				// Class names are looked up in lower case, and the handle is rebuilt with the
				// canonical class name from ClarifyClasses.
				if (DocuXML.ClarifyClasses.ContainsKey(handleClass.ToLower())) {
					handleClass = DocuXML.ClarifyClasses[handleClass.ToLower()];
					handle = handleClass + "-" + handleIndex;
					if (m.Groups.Count > 3) {       //Preserve any Version identifier that might appear at the end
						string versionModifier = (m.Groups[3].Value);
						if (!string.IsNullOrEmpty(versionModifier)) {
							handle += "/" + versionModifier;
						}
					}
				} else {
					// On this failure handleClass and handleIndex keep the values parsed from the
					// handle.
					return "Not a recognized object class: " + handle;
				}
			}
			return null;
		} //CorrectHandle()

		static public string CorrectHandle(in ObrefenHttpXML server, ref string handle, out string handleClass) {
			return CorrectHandle(in server, ref handle, out handleClass, out int temp);
		}

		string CorrectHandle(ref string handle, out string handleClass, out int handleIndex) {
			return CorrectHandle(in this.DocuXML, ref handle, out handleClass, out handleIndex);
		}

		string CorrectHandle(ref string handle) {
			return this.CorrectHandle(ref handle, out string t, out int i);
		}

		string CorrectHandle(ref string handle, out string handleClass) {
			return this.CorrectHandle(ref handle, out handleClass, out int t);
		}

		string CorrectHandle(ref string handle, out int handleIndex) {
			return this.CorrectHandle(ref handle, out string t, out handleIndex);
		}

		/// <summary>
		/// Given a handle that might possibly contain a Version component, verify it exists and extract the object class, index and version number
		/// </summary>
		/// <param name="session"></param>
		/// <param name="handle"></param>
		/// <param name="handleClass"></param>
		/// <param name="handleIndex"></param>
		/// <returns></returns>
		string TranslateHandle(in ObrefenHttpXML session, ref string handle, out string handleClass, out int handleIndex) {
			// Variables are substituted before matching, so script variables may hold a shorthand
			// or a full handle.
			handle = Substitute(handle).ToString();
			Match m = LooksLikeCollectionShorthand.Match(handle);
			if (m.Success) {
				handleClass = "Collection";
				handleIndex = int.Parse(handle.Substring(1));
				handle = handleClass + "-" + handleIndex;
				return null;
			}
			m = LooksLikeFileShorthand.Match(handle);
			if (m.Success) {
				var tempHandle = "File-" + handle.Substring(1);
				m = LooksLikeHandle.Match(tempHandle);
				if (!m.Success) {
					handleClass = null;
					handleIndex = 0;
					return "Not a handle: " + handle;
				} else {
					handle = tempHandle;
				}
			} else {
				m = LooksLikeHandle.Match(handle);
			}
			if (!m.Success) {
				handleClass = null;
				handleIndex = 0;
				return "Not a handle: " + handle;
			}
			// This is kept so the error names the handle as given after shorthand expansion,
			// before the class was rewritten.
			string originalHandle = handle;
			handleClass = m.Groups[1].Value;
			handleIndex = int.Parse(m.Groups[2].Value);
			if (session != null && session.ClarifyClasses != null) {
				if (session.ClarifyClasses.ContainsKey(handleClass.ToLower())) {
					handleClass = session.ClarifyClasses[handleClass.ToLower()];
					handle = handleClass + "-" + handleIndex;
					if (m.Groups.Count > 3) {       //We need to translate 
						string versionModifier = (m.Groups[3].Value);
						if (!string.IsNullOrEmpty(versionModifier)) {
							HashSet<string> requestedDisplayProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "displayname", "versions" };
							// A PROPFIND with depth "1" lists the object's versions, which are
							// needed to map the suffix to a version handle.
							XmlDocument doc = session.DoPropFind(handle, requestedDisplayProperties, "1", out string errorMessage);
							if (doc == null) {
								return errorMessage;
							}
							// The version is matched by its videntifier text, and on a match the
							// handle becomes that version's own dsref handle. So, unlike
							// CorrectHandle, which keeps a "/version" suffix as text, this returns
							// the handle of the version object itself.
							XmlNode verNode = doc.SelectSingleNode("descendant::version[videntifier='" + versionModifier + "']");    //We have to include some decendant because the Version tags aren't direct children of the propstat
							if (verNode != null) {
								string verHandle = verNode.SelectSingleNode("./dsref").Attributes["handle"].Value;
								m = LooksLikeHandle.Match(verHandle);
								handleClass = m.Groups[1].Value;
								handleIndex = int.Parse(m.Groups[2].Value);
								handle = verHandle;
							} else {
								return "No such Version: " + originalHandle;
							}
						}
					}
				} else {
					return "Not a recognized object class: " + handle;
				}
			}
			return null;
		} //TranslateHandle()

		string TranslateHandle(ref string handle, out string handleClass, out int handleIndex) {
			return TranslateHandle(in this.DocuXML, ref handle, out handleClass, out handleIndex);
		}

		string TranslateHandle(ref string handle, out int handleIndex) {
			return TranslateHandle(ref handle, out string handleClass, out handleIndex);
		}

		string TranslateHandle(in ObrefenHttpXML session, ref string handle) {
			return TranslateHandle(in session, ref handle, out string handleClass, out int handleIndex);
		}

		string TranslateHandle(ref string handle) {
			return TranslateHandle(ref handle, out string handleClass, out int handleIndex);
		}

		/// <summary>
		/// Update the Registry with all the DS registry values known.  Unspecified
		/// items are set to null or empty.  This is to support workflow software's habit
		/// of looking at Registry after executing this application.
		/// </summary>
		void SetRegistryForError(string commandName) {  // Do this when the command fails
			var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole, true);
			if (key == null) key = CreateKey(RegistryRootConsole);

			if (key == null) {
				throw new ApplicationException($"Cannot access registry key: {RegistryRootConsole}");
			}
			string [] rValues;
			foreach (string name in ErrorKeys) {
				// Each registry entry has the form "TYPE:valueName", so a value name cannot
				// contain ':'. On failure DW values get -1, which is stored as a DWORD, and SZ
				// values are emptied.
				rValues = ConsoleRegistryEntries[name].Split(':');
				switch (rValues[0]) {
				case "SZ":  // string, default to ""
					key.SetValue(rValues[1], string.Empty);
					break;
				case "DW":  //32-bit unsigned integer
					key.SetValue(rValues[1], -1);
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
			}
			// The command value is written after the loop, so it overrides any value of the same
			// name that ErrorKeys reset.
			rValues = ConsoleRegistryEntries["command"].Split(':');
			key.SetValue(rValues[1], string.IsNullOrEmpty(commandName) ? string.Empty : commandName);
			key.Close();
		} //SetRegistryForError()

		/// <summary>
		/// Sets the values of the registry items that company workflow scripts
		/// are going to look at to see what happened.  The things other than
		/// error are 'clear' things.
		/// </summary>
		/// <param name="commandName"></param>
		void SetRegistryClear(string commandName) {  // Do this when the command succeeds
			var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole, true);
			if (key == null) key = CreateKey(RegistryRootConsole);

			if (key == null) {
				throw new ApplicationException($"Cannot access registry key: {RegistryRootConsole}");
			}
			string[] rValues;
			foreach (string name in ClearKeys) {
				rValues = ConsoleRegistryEntries[name].Split(':');
				switch (rValues[0]) {
				case "SZ":  // string, default to ""
					key.SetValue(rValues[1], string.Empty);
					break;
				case "DW":  //32-bit unsigned integer
					// On success DW values are reset to 0 rather than -1, so workflow tools can
					// tell success from failure by these values.
					key.SetValue(rValues[1], 0);
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
			}
			rValues = ConsoleRegistryEntries["command"].Split(':');
			key.SetValue(rValues[1], string.IsNullOrEmpty(commandName) ? string.Empty : commandName);
			key.Close();
		} //SetRegistryClear()

		/// <summary>
		/// Generic string setter 
		/// </summary>
		/// <param name="variable"></param>
		/// <param name="value"></param>
		void SetRegistry(string variable, string value) {
			Microsoft.Win32.RegistryKey key;
			string v = variable.ToLower();
			string [] rValues;
			// User entries are checked first, so a name present in both tables is written under
			// RegistryRootUser.
			if (UserRegistryEntries.ContainsKey(v)) {
				rValues = UserRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootUser, true);
			} else if (ConsoleRegistryEntries.ContainsKey(v)) {
				rValues = ConsoleRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole, true);
			} else { //Not found in either registry location
				throw new ArgumentException($"Unrecognized registry key: {variable}"); 
			}
			if (key == null) {
				key = CreateKey(UserRegistryEntries.ContainsKey(v) ? RegistryRootUser : RegistryRootConsole);
			}
			if (key != null) {
				switch (rValues[0]) {
				case "SZ":  // string, default to ""
					key.SetValue(rValues[1], value);
					break;
				case "DW":  //32-bit unsigned integer
					// A DW value given as text must parse as an int, otherwise int.Parse throws
					// FormatException.
					key.SetValue(rValues[1], int.Parse(value));
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
				key.Close();
			}
		} //SetRegistry(name, string)

		/// <summary>
		/// Setter for registry values when a value is already in int format
		/// </summary>
		/// <param name="variable"></param>
		/// <param name="value"></param>
		void SetRegistry(string variable, int value) {
			Microsoft.Win32.RegistryKey key;
			string v = variable.ToLower();
			string[] rValues;
			if (UserRegistryEntries.ContainsKey(v)) {
				rValues = UserRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootUser, true);
			} else if (ConsoleRegistryEntries.ContainsKey(v)) {
				rValues = ConsoleRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole, true);
			} else { //Not found in either registry location
				throw new ArgumentException($"Unrecognized registry key: {variable}"); 
			}
			if (key == null) {
				key = CreateKey(UserRegistryEntries.ContainsKey(v) ? RegistryRootUser : RegistryRootConsole);
			}
			if (key != null) {
				switch (rValues[0]) {
				case "SZ":  // string, default to ""
					key.SetValue(rValues[1], value.ToString());
					break;
				case "DW":  //32-bit unsigned integer
					key.SetValue(rValues[1], value);
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
				key.Close();
			}
		} //SetRegistry(name, int)

		string GetRegistryStr(string variable) {
			Microsoft.Win32.RegistryKey key;
			string v = variable.ToLower();
			string[] rValues;
			if (UserRegistryEntries.ContainsKey(v)) {
				rValues = UserRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootUser);
			} else if (ConsoleRegistryEntries.ContainsKey(v)) {
				rValues = ConsoleRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole);
			} else { //Not found in either registry location
				throw new ArgumentException($"Unrecognized registry key: {variable}"); 
			}
			// If the key itself is missing this stays null, while a missing value gives an empty
			// string.
			string result = null;
			if (key != null) {
				object o = key.GetValue(rValues[1]);
				switch (rValues[0]) {
				case "SZ":  // string
					if (o == null || string.IsNullOrEmpty((string) o)) { // if it's null or empty, an empty string is what we want
						result = string.Empty;
					} else {
						result = (string)o;
					}
					break;
				case "DW":  //32-bit unsigned integer
					if (o == null) {
						result = string.Empty;
						break;
					}
					result = o.ToString();
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
				key.Close();
			}
			return result;
		} //GetRegistryStr()

		int GetRegistryInt(string variable) {
			Microsoft.Win32.RegistryKey key;
			string v = variable.ToLower();
			string[] rValues;
			if (UserRegistryEntries.ContainsKey(v)) {
				rValues = UserRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootUser);
			} else if (ConsoleRegistryEntries.ContainsKey(v)) {
				rValues = ConsoleRegistryEntries[v].Split(':');
				key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryRootConsole);
			} else { //Not found in either registry location
				throw new ArgumentException($"Unrecognized registry key: {variable}"); 
			}
			int result = 0;
			if (key != null) {
				object o = key.GetValue(rValues[1]);
				switch (rValues[0]) {
				case "SZ":  // string
					if (o == null || string.IsNullOrEmpty((string) o)) { // if it's null or empty, zero is what we want
						result = 0;
					} else {
						// An SZ value that is not numeric makes int.Parse throw FormatException.
						result = int.Parse((string)o);
					}
					break;
				case "DW":  //32-bit unsigned integer
					if (o == null) {
						result = 0;
						break;
					}
					// A DW entry must hold a DWORD; any other stored type makes this unboxing cast
					// throw.
					result = (int) o;
					break;
				default:
					throw new ArgumentException($"Unrecognized registry data type: {rValues[0]}");
				}
				key.Close();
			}
			return result;
		} //GetRegistryInt()
		
		List<string> GetRegistryMRU() {
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryMRU, true);
			if (key == null) return new List<string>();
			var r = (string)key.GetValue("List");
			key.Close();
			// An empty stored list must give an empty list. Splitting "" would give a list holding
			// one empty entry.
			if (r.Length == 0) return new List<string>();
			return new List<string>(r.Split('?'));
		}

		void SetRegistryMRU(List<string> entries) {
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryMRU, true);
			if (key == null) {
				key = CreateKey(RegistryMRU);
			}
			if (key != null) {
				string r = "";
				if (entries.Count > 0) {
					// Entries are joined with '?', so an entry containing '?' would come back
					// split in two on the next read.
					r = string.Join("?", entries);
				}
				key.SetValue("List", r);
				key.Close();
			}
		} //SetRegistryMRU()

		/// <summary>
		/// Restore the main window's position, size, etc., from the Registry.
		/// </summary>
		void RestoreWindow() {
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryWindow, true);
			if (key == null) {
				return;
			}
			try {
				// A missing value fails the unboxing cast and ends the restore at that point.
				// Values applied before it, such as the location, stay applied.
				int x = (int)key.GetValue("LocationX");
				int y = (int)key.GetValue("LocationY");
				Left = x;
				Top = y;
				int width = (int)key.GetValue("Width");
				int height = (int)key.GetValue("Height");
				Width = width;
				Height = height;
				// The splitter is restored last, after the size, since its allowed range depends
				// on the window's size.
				SplitContainer1.SplitterDistance = (int)key.GetValue("SplitDist");
			} catch (Exception) {
				// Oh, well
			} finally {
				key.Close();
			}
		} //RestoreWindow()

		/// <summary>
		/// Save the position, size, etc., of the main window for use in the next run.
		/// </summary>
		void SaveWindow() {
			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryWindow, true);
			if (key == null) {
				key = CreateKey(RegistryWindow);
			}
			if (key != null) {
				Point p;
				Size s;
				if (WindowState == FormWindowState.Normal) {
					p = Location;
					s = Size;
				} else {
					// When minimized or maximized, the normal-state bounds are saved, so the next
					// run does not reopen with minimized or maximized geometry.
					p = RestoreBounds.Location;
					s = RestoreBounds.Size;
				}
				int splitDist = SplitContainer1.SplitterDistance;
				key.SetValue("LocationX", p.X);
				key.SetValue("LocationY", p.Y);
				key.SetValue("Width", s.Width);
				key.SetValue("Height", s.Height);
				key.SetValue("SplitDist", splitDist);
				key.Close();
			}

		} //SaveWindow()

		//Opens (creating where missing) each level of a backslash-separated key path under HKEY_CURRENT_USER,
		//	one subkey at a time, and returns the innermost key. Each outer key is closed once the next is open.
		private Microsoft.Win32.RegistryKey CreateKey(string fullPath) {
			Microsoft.Win32.RegistryKey result = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
			foreach (string s in fullPath.Split('\\')) {
				// Empty segments, as from a leading, trailing or doubled backslash, are skipped.
				if (!string.IsNullOrEmpty(s)) {
					var rk = result.OpenSubKey(s, true);
					if (rk == null) {
						// CreateSubKey gives the new key open for writing.
						rk = result.CreateSubKey(s);
					}
					result.Close();
					result = rk;
				}
			}
			return result;
		} //CreateKey()

		/// <summary>
		/// Implementation for the 'Remove_Member' verb.  Since this starts at parse
		/// rather than at evaluate, all the state we need has to be retained in
		/// 'this' while the tree is made.
		/// </summary>
		/// <param name="errorMessage"></param>
		/// <returns></returns>
		private CommandNode ParseRemoveMember(out string errorMessage) {
			var node = new CommandNode(TokenType._RemoveMember, EvalRemoveMember, lex.TokenContents, lex.LineNumber);
			string word = lex.NextWordOnLine();
			while (!string.IsNullOrEmpty(word)) {
				// '#' starts a comment, and the rest of the line is discarded.
				if (word.StartsWith("#")) {
					lex.RestOfLine();
					word = null;
					break;
				}
				// Options may appear anywhere among the handles. Every other word is an argument:
				// the first is the container, and the rest are members to remove.
				if (string.Equals("-quiet", word, StringComparison.OrdinalIgnoreCase) || string.Equals("-q", word, StringComparison.OrdinalIgnoreCase)) {
					node.quiet = true;
				} else if (string.Equals("-help", word, StringComparison.OrdinalIgnoreCase) || string.Equals("-h", word, StringComparison.OrdinalIgnoreCase) || string.Equals(word, "-?")) {
					// Help ends parsing by returning null, so Parse reports this message as an
					// error.
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				} else {
					node.args.Add(word);
				}
				word = lex.NextWordOnLine();
			}
			// At least a container and one member are required.
			if (node.args.Count == 0) {
				errorMessage = $"Syntax error: {node.name}: missing group handle and 'user/group handle to remove' values";
				return null;
			} else if (node.args.Count == 1) {
				errorMessage = $"Syntax error: {node.name}: missing 'user/group handle to remove' value";
				return null;
			}
			errorMessage = null;
			return node;
		} //ParseRemoveMember()


		/// <summary>
		/// Implementation for the 'Remove_Member' verb.  Removes a member (or set of members) from a collection or group.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="errorMessage"></param>
		/// <returns></returns>
		private int EvalRemoveMember(CommandNode node, out string errorMessage) {
			// An abort returns before any registry write, so the status values from the previous
			// command remain.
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
			errorMessage = CorrectHandle(ref handle, out int handleIndex);
			if (!string.IsNullOrEmpty(errorMessage)) {
				errorMessage = $"{node.name}: {errorMessage}";
				SetRegistryForError(node.name);
				return -1;
			}
			var requestedDisplayProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"handle",
				"displayname"
			};
			XmlDocument listing = null;
			errorMessage = null;
			try {
				listing = DocuXML.DoPropFind(handle, requestedDisplayProperties, "1", out errorMessage); // Replace errorMessage only if this succeeds
			} catch (Exception ex) {
				// Reported by the next chunk
				errorMessage = ex.Message;
			}
			if (listing == null) {
				errorMessage = $"{node.name}: {errorMessage}";
				SetRegistryForError(node.name);
				return -1;
			}
			var childsAndGrandChilds = DocuXML.ParsePropfind(listing, out errorMessage);		//Not just childs, must be a better word than children for direct descendents... "Selves?"
			if (childsAndGrandChilds == null) {
				errorMessage = $"{node.name}: {errorMessage}";
				SetRegistryForError(node.name);
				return -1;
			}
			// Membership is tested case-insensitively against the canonical handles from the
			// listing. Members are corrected with CorrectHandle below, so both sides compare in
			// the same form.
			var childs = new HashSet<string>(childsAndGrandChilds.Count, StringComparer.OrdinalIgnoreCase);
			foreach (DSObj ds in childsAndGrandChilds) {
				childs.Add(ds.Handle);
			}
			int removedCount = 0;
			var deleted = new ArrayList();
			for (int i = 1; i < node.args.Count; i++) {
				var handleToRemove = Substitute(node.args[i]).ToString();
				errorMessage = CorrectHandle(ref handleToRemove);
				if (!string.IsNullOrEmpty(errorMessage)) {
					errorMessage = $"{node.name}: {errorMessage}";
					SetRegistryForError(node.name);
					return -1;
				}
				// A handle that is not a member is reported but not treated as an error.
				if (!childs.Contains(handleToRemove)) {
					if (!node.quiet) {
						WriteTimestamp();
						Write(handleToRemove);
						Write(" is not a member of ");
						WriteLine(handle);
					}
				} else {
					if (!node.quiet) {
						WriteTimestamp();
						Write("Removing ");
						Write(handleToRemove);
						Write(" from ");
						WriteLine(handle);
					}
					// An empty result means the delete failed. Members removed before this point
					// stay removed.
					var resultString = DocuXML.DoDelete(handleToRemove, handle, out errorMessage);
					if (string.IsNullOrEmpty(resultString)) {
						errorMessage = $"{node.name}: {errorMessage}";
						SetRegistryForError(node.name);
						return -1;
					}
					++removedCount;
					deleted.Add(handleToRemove);
				}
			}
			DSResultCount = removedCount;
			// DSHandle and DSObject name the container only when something was removed. Otherwise
			// they are reset to -1 and empty.
			if (removedCount > 0) {
				DSResultHandle = (string[])deleted.ToArray(typeof(string));
				SetVariable("DSHandle", handleIndex);
				SetVariable("DSObject", handle);
				if (!node.quiet) {
					Write("Result handle: ");
					WriteLine(handle);
				}
			} else {
				DSResultHandle = null;
				SetVariable("DSHandle", -1);
				SetVariable("DSObject", string.Empty);
			}
			if (!node.quiet) {
				Write(removedCount.ToString());
				Write(" member(s) removed from: ");
				WriteLine(handle);
			}
			// Success is recorded in the registry only after every listed member was handled.
			SetRegistryClear(node.name);
			errorMessage = null;
			return 0;
		} //EvalRemoveMember()

		/// <summary>
		/// A somewhat naive test of whether the user has defined this term, as a variable.
		/// The presence of variables is based on some rules.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		bool IsDefined(string name) {
			string v = name.ToLower();
			if (UserVariables.ContainsKey(v)) {
				return true;
			}
			// These built-in names are always defined, whatever their current values.
			switch (v) {
			case "dshandle":
			case "dsobject":
			case "dsstatus":
			case "dserror":
			case "dscommand":
			case "dsitemcount":
			case "dsresultcount":
			case "dssearchhitcount":
			case "dspath":
				return true;
			default:
				break;
			}
			if (v.StartsWith("dsitem-")) {
				// "dsitem-" is 7 characters, so for "DSItem-3" the suffix is "3". That gives index
				// 2, which is defined only when 2 < DSItemCount and DSItemHandle holds at least 3
				// entries. "DSItem-0" maps to -1 and is never defined.
				// A suffix that is no int, as one too long, names no item.
				if (!int.TryParse(name.Substring(7), out var p)) {
					return false;
				}
				p--;									// convert from 1-up numbering to 0-up numbering
				if (p >= 0 && p < DSItemCount) {
					if (DSItemHandle != null && p < DSItemHandle.Length) {
						return true;
					} else {
						return false;	// A note about why it isn't defined would be some comfort.  Also, what to do if there are no results returned from the search.
					}
				} else {
					return false;
				}
			}
			if (v.StartsWith("dsresult-")) {
				// "dsresult-" is 9 characters. The numbering is 1-based, as with dsitem-.
				// A suffix that is no int, as one too long, names no item.
				if (!int.TryParse(name.Substring(9), out var p)) {
					return false;
				}
				p--;									// convert from 1-up numbering to 0-up numbering
				if (p >= 0 && p < DSResultCount) {
					if (DSResultHandle != null && p < DSResultHandle.Length) {
						return true;
					} else {
						return false;	// A note about why it isn't defined would be some comfort.  Also, what to do if there are no results returned from the search.
					}
				} else {
					return false;
				}
			}
			if (v.StartsWith("dssearchhit-")) {
				// "dssearchhit-" is 12 characters. The numbering is 1-based, as with dsitem-.
				// A suffix that is no int, as one too long, names no item.
				if (!int.TryParse(name.Substring(12), out var p)) {
					return false;
				}
				p--;									// convert from 1-up numbering to 0-up numbering
				if (p >= 0 && p < DSSearchHitCount) {
					if (DSSearchHitHandle != null && p < DSSearchHitHandle.Length) {
						return true;
					} else {
						return false;	// A note about why it isn't defined would be some comfort.  Also, what to do if there are no results returned from the search.
					}
				} else {
					return false;
				}
			}
			return false;
		} //IsDefined()
	} //class MainForm
} //namespace
