/*
 * Parses and runs two script commands: one reads a named parameter, and the other gathers
 * property-name arguments for a handle-oriented command. The get-param parser takes quiet and help
 * options plus exactly one name, which must be in ValidParams or start with "server:". The
 * evaluator switches on that name and takes the value from the DocuXML session, the registry, the
 * cached result handles, or a server PROPFIND made through GetServerSetting. On success the value
 * goes to the DSParam variable and to the ParamName/ParamValue registry entries, and is printed
 * unless quiet; on failure the command's error registry state is set and OperationFailed is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
namespace DorsaZo {
	public partial class MainForm : Form {
		/// <summary>
		/// Reads words until the line runs out, and a word starting with '#' discards the rest of
		/// the line as a comment. Only the first positional word is checked against ValidParams
		/// (lowercased) or the "server:" prefix. Later words are accepted here but then rejected as
		/// excess arguments, so "get_param port -q" yields args ["port"] with quiet set.
		/// </summary>
		private CommandNode ParseGetParam(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._GetParam, EvalGetParam, lex.TokenContents, lex.LineNumber);
			string op = lex.NextWordOnLine();
			while (!string.IsNullOrEmpty(op)) {
				if (op.StartsWith("#")) {
					lex.RestOfLine();
					break;
				} else if (string.Equals(op, "-quiet", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-q", StringComparison.OrdinalIgnoreCase)) {
					node.quiet = true;
				} else if (string.Equals(op, "-help", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-h", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-?")) {
					// A help option opens the manual section and aborts parsing by returning a
					// null node with an explanatory message.
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				} else if (op.StartsWith("-")) {
					errorMessage = "Syntax error: " + node.name + ": do not understand option: " + op;
					return null;
				} else if (node.args.Count == 0 && !ValidParams.Contains(op.ToLower()) && !op.StartsWith("server:", StringComparison.OrdinalIgnoreCase)) {
					errorMessage = "Syntax error: " + node.name + ": unrecognized param name: " + op;
					return null;
				} else {
					node.args.Add(op);
				}
				op = lex.NextWordOnLine();
			}
			// Exactly one parameter name must remain after the option loop.
			if (node.args.Count == 0) {
				errorMessage = "Syntax error: " + node.name + ": missing param name";
				return null;
			} else if (node.args.Count > 1) {
				errorMessage = "Syntax error: " + node.name + ": excess arguments";
				return null;
			} else {
				errorMessage = null;
				return node;
			}
		}
		/// <summary>
		/// Fails at once if the run has been stopped. Otherwise each case either sets value or sets
		/// errorMessage, and errorMessage being null afterwards is what marks success.
		/// </summary>
		private int EvalGetParam(CommandNode node, out string errorMessage) {
			if (!isRunning) {
				errorMessage = "User abort";
				return (int)CommandNode.ErrorCode.OperationFailed;
			}
			string name = node.args[0].ToString();
			string value = string.Empty;
			errorMessage = null;
			// Matching is on the lowercased name, but the original spelling is kept for messages
			// and for the ParamName registry entry.
			switch (name.ToLower()) {
				// Prefers the logged-in session's URL and falls back to the "server" registry
				// string when there is no session.
				case "server":
					string docushareURL;
					if (DocuXML != null) {
						docushareURL = DocuXML.DocuShareURL;
					} else {
						docushareURL = GetRegistryStr("server");
					}
					value = docushareURL;
					break;
				case "hostname":
					if (DocuXML != null) {
						docushareURL = DocuXML.DocuShareURL;
					} else {
						docushareURL = GetRegistryStr("server");
					}
					// The Uri is built only from a non-blank URL; a blank one becomes the "server
					// URL is not set" error.
					if (!string.IsNullOrWhiteSpace(docushareURL)) {
						// find the host name in the DocuShareURL
						Uri uri = new Uri(docushareURL);
						value = uri.Host;
					} else {
						errorMessage = @"server URL is not set";
					}
					break;
				case "ipaddr":
					if (DocuXML != null) {
						docushareURL = DocuXML.DocuShareURL;
					} else {
						docushareURL = GetRegistryStr("server");
					}
					if (!string.IsNullOrWhiteSpace(docushareURL)) {
						// find the host name in the DocuShareURL
						Uri uri = new Uri(docushareURL);
						// now lookup it's IP addresses
						IPAddress[] addresses = Dns.GetHostAddresses(uri.Host);
						// DNS may return several addresses; only the first is reported.
						if (addresses.Length > 0) {
							value = addresses[0].ToString();
						} else {
							errorMessage = @"could not lookup IP address for DNS name """ + uri.Host + @"""";
						}
					} else {
						errorMessage = @"server URL is not set";
					}
					break;
				case "port":
					if (DocuXML != null) {
						docushareURL = DocuXML.DocuShareURL;
					} else {
						docushareURL = GetRegistryStr("server");
					}
					if (!string.IsNullOrWhiteSpace(docushareURL)) {
						// find the port number in the DocuShareURL
						Uri uri = new Uri(docushareURL);
						// Uri.Port gives an explicit port if the URL has one, otherwise the scheme
						// default, such as 80 for http or 443 for https.
						int port = uri.Port;
						value = port.ToString();
					} else {
						errorMessage = @"server URL is not set";
					}
					break;
				case "extend_uploadclashprompt":
				// Both spellings report the same setting.
				case "uploadclashprompt":
					value = ParamUploadClashPrompt.ToString();
					break;
				case "downloadclashprompt":
					value = ParamDownloadClashPrompt.ToString();
					break;
				case "uploadasnewdoc":
					value = ParamUploadAsNewDoc.ToString();
					break;
				case "auth":
					if (DocuXML != null && !string.IsNullOrEmpty(DocuXML.AuthToken)) {
						value = DocuXML.AuthToken;
					} else {
						errorMessage = "authentication cookie is not set (not logged in)";
					}
					break;
				case "version":
					// The protocol string is reported only when an auth token exists, which is the
					// code's test for being logged in.
					if (DocuXML != null && !string.IsNullOrEmpty(DocuXML.AuthToken)) {
						value = DocuXML.DocuShareProtocol;
					} else {
						errorMessage = "DocuShare version not known (not logged in)";
					}
					break;
				case "getname":
					int getname = GetRegistryInt("getname");
					value = getname.ToString();
					break;
				case "cacheexpireminutes":
					value = ParamCacheExpireMinutes.ToString();
					break;
				// Always reports an empty value.
				case "proxy":
					value = string.Empty;
					break;
				case "userid":
					if (DocuXML != null) {
						value = DocuXML.UserIndex.ToString();
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "username":
					if (DocuXML != null) {
						value = DocuXML.UserName.ToString();
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "txpacket":
					if (DocuXML != null) {
						value = DocuXML.TxPacketSize.ToString();
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "txtimeout":
					if (DocuXML != null) {
						value = DocuXML.TxTimeout.ToString();
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "time":
					if (DocuXML != null) {
						value = DocuXML.LastDateHeader;
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "localtime":
					if (DocuXML != null) {
						value = DocuXML.LastDateClient;
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "pctime":
					DateTime pcDate = DateTime.Now;
					// Uses the current culture for day and month names, whereas timeoffset parses
					// this same pattern with the invariant culture.
					value = pcDate.ToString("ddd, MMM dd yyyy HH:mm:ss");
					break;
				case "timeoffset":
					if (DocuXML != null) {
						// Both stored strings must match the pattern exactly. The offset is client
						// minus server, rounded to whole hours: 5h40m gives 6 and -2h20m gives -2,
						// while Math.Round's default to-even rule turns 4.5 into 4.
						DateTime serverDate = DateTime.ParseExact(DocuXML.LastDateHeader, "ddd, MMM dd yyyy HH:mm:ss", CultureInfo.InvariantCulture);
						DateTime clientDate = DateTime.ParseExact(DocuXML.LastDateClient, "ddd, MMM dd yyyy HH:mm:ss", CultureInfo.InvariantCulture);
						TimeSpan delta = clientDate - serverDate;
						double offset = Math.Round(delta.TotalHours);
						value = offset.ToString();
					} else {
						errorMessage = name + " is not set (not logged in)";
					}
					break;
				case "error":
					int iValue = GetRegistryInt("error");
					value = iValue.ToString();
					break;
				case "status":
					iValue = GetRegistryInt("status");
					value = iValue.ToString();
					break;
				case "handle":
					iValue = GetRegistryInt("handle");
					value = iValue.ToString();
					break;
				case "handlelist":
					// Reports the count followed by the handles, so a count of 3 with handles a,
					// b, c gives "3,a,b,c"; a null or empty array gives "0".
					if (DSResultHandle != null && DSResultHandle.Length > 0) {
						value = DSResultCount.ToString() + "," + string.Join(",", DSResultHandle);
					} else {
						value = "0";
					}
					break;
				case "serverreadonly":
					string propFindName = "read_only";
					value = GetServerSetting(propFindName, out errorMessage);
					break;
				default:
					if (name.StartsWith("server:", StringComparison.OrdinalIgnoreCase)) {
						// Strips the 7-character "server:" prefix, so "server:read_only" queries
						// the property "read_only".
						propFindName = name.Substring(7);
						value = GetServerSetting(propFindName, out errorMessage);
					} else {
						errorMessage = "unrecognized param name: " + name;
					}
					break;
			}

			// check for a success condition
			if (errorMessage == null) {
				// return the value to the caller's variable
				SetVariable(@"DSParam", value);

				// fill in the parameter name that has been return
				SetRegistry("ParamName", name);

				// fill in the value returned for this parameter value
				SetRegistry("ParamValue", value);
				
				if (!node.quiet) {
					WriteLine(value);
				}
			} else {
				// Failure records the error under the command's name; the success path below
				// clears that state instead.
				SetRegistryForError(node.name);
				return (int)CommandNode.ErrorCode.OperationFailed;
			}
			SetRegistryClear(node.name);
			return (int)CommandNode.ErrorCode.Success;
		}
		// get_param serverreadonly
		private string GetServerSetting(in string settingName, out string errorMessage) {
			// Issues a PROPFIND on the "Server" resource at depth "0" for just the one property
			// and returns its text. A null return means failure, with errorMessage set.
			if (!isRunning) {
				errorMessage = "User abort";
				return null;
			}
			if (DocuXML == null) {
				errorMessage = "Not logged in";
				return null;
			}

			// A case-insensitive set holding only the requested name.
			HashSet<string> propNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { settingName };

			XmlDocument doc = DocuXML.DoPropFind(@"Server", propNames, @"0", out errorMessage);
			
			// A null document means DoPropFind failed, and its errorMessage is passed back
			// unchanged.
			if (doc == null) {
				return null;
			}

			try {
				// now fish out the value for this prop
				XmlNodeList responses = doc.SelectNodes(@"//multistatus/response/propstat");

				XmlNodeList props = null;	// 1.4:  Always set this to null to get around initialize compiler error
				
				// For each propstat, a status matching HTTPOK keeps that block's props, and the
				// last matching block wins. Statuses matching HTTP404 are ignored. Any other
				// status adds "Could not retrieve name: status" for every prop in it, joined with
				// ", ".
				foreach (XmlNode response in responses) {
					string status = response.SelectSingleNode(@"./status").InnerText;
					if (ObrefenHttpXML.HTTPOK.IsMatch(status)) {
						props = response.SelectNodes(@"./prop/*");
					} else {
						if (!ObrefenHttpXML.HTTP404.IsMatch(status)) {
							foreach (XmlNode prop in response.SelectNodes(@"./prop/*")) {
								string propName = prop.Name;
								if (string.IsNullOrEmpty(errorMessage)) {
									errorMessage = string.Empty;
								} else {
									errorMessage += @", ";
								}
								errorMessage += @"Could not retrieve " + propName + @": " + status;
							}
						}
					}
				}
				// Any non-404 failure fails the whole lookup, even if another propstat succeeded.
				if (!string.IsNullOrEmpty(errorMessage)) {
					return null;
				}
				// With no successful propstat, such as a 404 only, an empty string is returned,
				// which the caller treats as success; otherwise the first child of prop supplies
				// the value.
				if (props == null) {
					return string.Empty;
				}
				// return the value of the property
				return props[0].InnerText;
			}
			catch (Exception x) {
				// Exceptions raised while reading the response are appended to any message
				// gathered so far.
				if (string.IsNullOrEmpty(errorMessage)) {
					errorMessage = x.Message;
				} else {
					errorMessage += @", " + x.Message;
				}
				return null;
			}
		}
		/// <summary>
		/// The parser shares the comment, quiet and help handling of the get-param parser. "-all"
		/// sets allVersions, and any word containing '=' is rejected because only property names
		/// are wanted.
		/// </summary>
		private CommandNode ParseGetProps(out string errorMessage) {
			CommandNode node = new CommandNode(TokenType._GetProps, EvalGetProps, lex.TokenContents, lex.LineNumber);
			string op = lex.NextWordOnLine();
			while (!string.IsNullOrEmpty(op)) {
				if (op.StartsWith("#")) {
					lex.RestOfLine();
					break;
				} else if (op.Equals("-all", StringComparison.OrdinalIgnoreCase)) {
					node.allVersions = true;
				} else if (string.Equals(op, "-quiet", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-q", StringComparison.OrdinalIgnoreCase)) {
					node.quiet = true;
				} else if (string.Equals(op, "-help", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-h", StringComparison.OrdinalIgnoreCase) ||
						   string.Equals(op, "-?")) {
					DorsaZo.OpenManualSection(node.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				} else if (op.StartsWith("-")) {
					errorMessage = "Syntax error: " + node.name + ": do not understand option: " + op;
					return null;
				} else if (op.Contains("=")) {
					errorMessage = "Syntax error: " + node.name + ": argument has '='; should be only the property name";
					return null;
				} else {
					node.args.Add(op);
				}
				op = lex.NextWordOnLine();
			}
			// At least one argument is required, with no upper limit; the error text calls the
			// first one the handle value.
			if (node.args.Count == 0) {
				errorMessage = "Syntax error: " + node.name + ": missing handle value";
				return null;
			} else {
				errorMessage = null;
				return node;
			}
		}
	}
}
