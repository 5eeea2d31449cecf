/*
 * Runs a getprops command: it resolves the object named by the first argument, builds a set of
 * server property names, queries the server for them, and turns the response into console output
 * and user variables. The property set comes from one of three places: the names the caller listed
 * (mapped and checked against the class's known properties), a fixed default list, or every
 * property known for the object's class. Before storing new values, it removes the user variables
 * recorded in PreviousProperties by the last run, so values from one object do not carry over to
 * the next. The Display and Maintain helpers share the same UTC date handling, and the
 * accumulating pair must be called display first. ParseGetSchema builds a command node from the
 * words left on the current line.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security;  // SecureString type
using System.Text;      // Encoding type
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace DorsaZo
{
	// instance class MainForm : mainForm where most of the work is done
	// kept in a separate file from Main() for manageability
	public partial class MainForm : Form
	{
		#region getprop
		/// <summary>
		/// Returns 0 on success and -1 on failure, with errorMessage set on failure. It needs a
		/// running script and an existing DocuXML session, and it reads node.args[0] as the object
		/// reference.
		/// </summary>
		int EvalGetProps(CommandNode node, out string errorMessage)
		{
			// run time
			if (!this.isRunning)
			{
				// Unlike the failures below, a user abort returns without calling
				// SetRegistryForError.
				errorMessage = "User abort";
				return -1;
			}

			if (this.DocuXML == null)
			{
				errorMessage = "Not logged in";
				this.SetRegistryForError(node.name);
				return -1;
			}

			#region Run
			// object
			string uri = Substitute(node.args[0]).ToString();
			string handleClass;
			// CorrectHandle may rewrite uri in place and reports the object's class through
			// handleClass. A non-null return is an error text.
			errorMessage = this.CorrectHandle(ref uri, out handleClass);
			if (errorMessage != null)
			{
				errorMessage = node.name + ": " + errorMessage;
				SetRegistryForError(node.name);
				return -1;
			}
			// The lowercased class is the prefix of every lookup key in ClarifyProperties and
			// PropertyFormat, in the form "class.property".
			string javaClass = handleClass.ToLower();

			// properties: effectively determine which propertySet to request
			HashSet<string> propertySet;
			// Explicit property names win. Without them, allVersions chooses between the fixed
			// default list and every property known for the class.
			if (node.args.Count > 1)
			{
                // maintain case, as requests are case-sensitive, and also translate from simple to decorated and validate
                propertySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// "handle" is always requested, so the success path can fill objectToPublish and
				// set DSHandle and DSObject. The set ignores case, so a user-supplied "Handle"
				// adds no duplicate.
				propertySet.Add("handle");
				for (int ix = 1; ix < node.args.Count; ++ix)
				{
					string rawProperty = (string)node.args[ix];
					// MapToDS is keyed by lowercased names and turns a user-facing name into the
					// server's name before validation.
					if (this.MapToDS.ContainsKey(rawProperty.ToLower()))
					{
						rawProperty = this.MapToDS[rawProperty.ToLower()];
					}
					// For class "Document" and argument "Summary", the key is "document.summary".
					// ClarifyProperties maps it to the name in the case the server expects, and
					// that name goes into the request.
					string internalName = javaClass + "." + rawProperty.ToLower();
					// One unknown name fails the whole command before any request is sent.
					if (!this.DocuXML.ClarifyProperties.ContainsKey(internalName))
					{
						errorMessage = node.name + ": " + "Not a recognized property: " + handleClass + "." + rawProperty;
						this.SetRegistryForError(node.name);
						return -1;
					}
					string clarifiedProperty = this.DocuXML.ClarifyProperties[internalName];
					propertySet.Add(clarifiedProperty);
				}
			}
			else if (!node.allVersions)
			{
                // treat as FULL
                propertySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
				{
					// the commonly used properties
					"displayname",
					"summary",
					"description",
					"keywords",

					// other useful but less than essential stuff not surfaced in the GUI
					"handle",
					"entityowner",
					"creationdate",
					"getlastmodified",
					"expiration_date",
					"modified_by",

					// not found in unpacked arguments; hence expecting /getprops "file-927" displayname summary description
					"parents",
					"acl",
					"children",
					"logo",
					"bg_image",

					"sort_order",
					"memberlength",

					"document",
					"document_tree",
					"getcontenttype",
					"author",
					"max_versions",
					"highest_version_used",
					"lockdiscovery",
					"getcontentlength",

					"abstract"
				};
			}
			else
			{
				// retrieval all properties and their names
				propertySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var javaProperty in this.DocuXML.ClarifyProperties)
				{
					// The text before the first '.' must equal the lowercased class exactly, so
					// only keys stored with a lowercase prefix are picked up.
					if (javaProperty.Key.Split('.')[0] == javaClass)
					{
						// stick with the existing case
						if (!propertySet.Contains(javaProperty.Value))
						{
							propertySet.Add(javaProperty.Value);
						}
					}
				}
			}

			// handle requests for sources
			if (uri.Contains("/"))
			{
				// A reference containing "/" also asks for revision_comments in all three modes,
				// after validation.
				propertySet.Add("revision_comments");
			}

			// query the DocuShare server
			string bareHandle = uri;
			// Only the copy in bareHandle is rewritten for the server; uri keeps the caller's form
			// for messages.
			this.TranslateHandle(ref bareHandle);	// compress handle into server name
			// A null document means the query failed, and errorMessage then holds DoPropFind's
			// reason.
			XmlDocument getPropsXML = this.DocuXML.DoPropFind(bareHandle, propertySet, "0", out errorMessage);
			string objectToPublish = null;

			// check results
			if (getPropsXML == null)
			{
				errorMessage = node.name + ": " + errorMessage;
				this.SetRegistryForError(node.name);
				return -1;
			}
			else
			{
				try
				{
					XmlNodeList properties = null;
					// Each propstat groups the properties that share one status. If more than one
					// propstat reports OK, the last one replaces properties. 404 groups are
					// skipped without notice, so properties the object lacks are simply absent.
					foreach (XmlNode propstat in getPropsXML.SelectNodes("//multistatus/response/propstat"))
					{
						// The status text is tested against the HTTPOK and HTTP404 patterns rather
						// than compared as a literal.
						string status = propstat.SelectSingleNode("./status").InnerText;
						if (ObrefenHttpXML.HTTPOK.IsMatch(status))
						{
							// outer level OK
							properties = propstat.SelectNodes("./prop/*");
						}
						else if (!ObrefenHttpXML.HTTP404.IsMatch(status))
						{
							// some non-compliance found, such as 403 on fetching log_status_details; cannot quiet this
							foreach (XmlNode propNotRetrieved in propstat.SelectNodes("./prop/*"))
							{
								string propName = propNotRetrieved.Name;
								// Failures are joined with ", ", for example "Could not retrieve
								// a: <status>, Could not retrieve b: <status>". Any text already
								// left in errorMessage by DoPropFind is kept in front.
								if (string.IsNullOrEmpty(errorMessage))
								{
									errorMessage = string.Empty;
								}
								else
								{
									errorMessage += ", ";
								}
								errorMessage += "Could not retrieve " + propName + ": " + status;
							}
						}
					}

					// abort
					if (!string.IsNullOrEmpty(errorMessage))
					{
						// Aborts before any user variable is touched, so the previous run's
						// variables and PreviousProperties stay as they were.
						SetRegistryForError(node.name);
						return -1;
					}

					// sort out return
					if (properties != null)
					{
						#region Process Individual Properties
						// remove previously generated user variables carefully
						if (this.PreviousProperties != null)
						{
							// PreviousProperties lists the user variable names written by the last
							// run that reached this point, including names such as owner.title
							// that differ from the server property names.
							foreach (string removeThis in this.PreviousProperties)
							{
								this.UserVariables.Remove(removeThis);
							}
						}

						// Started fresh so that the next run removes exactly the names written by
						// this one.
						this.PreviousProperties = new List<string>();

						foreach (XmlNode property in properties)
						{
							string propertyName = property.Name;
							// The server name keeps its case for the MapFromDS lookup but is
							// lowercased for the PropertyFormat key.
							string fullPropertyName = javaClass + "." + propertyName.ToLower();

							// find datatype is known
							string propType = null;
							// A format of "iso8601" or "rfc1123" makes the helpers rewrite the
							// value as a UTC timestamp. Any other format, or none, leaves the text
							// as-is.
							if (this.DocuXML.PropertyFormat.ContainsKey(fullPropertyName))
							{
								propType = this.DocuXML.PropertyFormat[fullPropertyName];
							}

							// display friendly property name
							if (this.MapFromDS.ContainsKey(propertyName))
							{
								propertyName = this.MapFromDS[propertyName];
							}

							// display properties with minimum reformatting other than date expansion
							string propertyValue;
							// The switch tests the possibly mapped name, so these cases match only
							// when the mapped name equals the literal.
							switch (propertyName)
							{
								// handle properties with special structure
								case "handle":
									this.PreviousProperties.Add("handle");
									// The handle is read from the dsref attribute, not from the
									// element text. It is also kept in objectToPublish for the
									// DSHandle and DSObject step after the loop.
									propertyValue = property.SelectSingleNode("./dsref").Attributes["handle"].Value;
									objectToPublish = propertyValue;
									if (!node.quiet) DisplayProperty("handle", null, propertyValue);
									this.MaintainUV("handle", null, propertyValue);
									break;

								case "entityowner":
									// One server property becomes two variables: the owner's
									// display name and the owner's handle.
									this.PreviousProperties.Add("owner.title");
									this.PreviousProperties.Add("owner.handle");
									XmlNode entityOwner = property.SelectSingleNode("./dsref");
									propertyValue = entityOwner.SelectSingleNode("./displayname").InnerText;
									if (!node.quiet) DisplayProperty("owner.title", null, propertyValue);
									this.MaintainUV("owner.title", null, propertyValue);
									propertyValue = entityOwner.Attributes["handle"].Value;
									if (!node.quiet) DisplayProperty("owner.handle", null, propertyValue);
									this.MaintainUV("owner.handle", null, propertyValue);
									break;
								case "modified_by":
									XmlNode modifiedBy = property.SelectSingleNode("./dsref");
									// With no dsref, both variables are shown as "[not set]" and
									// removed. They are not recorded in PreviousProperties,
									// because nothing was written.
									if (modifiedBy != null)
									{
										this.PreviousProperties.Add("modified_by.title");
										this.PreviousProperties.Add("modified_by.handle");
										propertyValue = modifiedBy.SelectSingleNode("./displayname").InnerText;
										if (!node.quiet) DisplayProperty("modified_by.title", null, propertyValue);
										this.MaintainUV("modified_by.title", null, propertyValue);
										propertyValue = modifiedBy.Attributes["handle"].Value;
										if (!node.quiet) DisplayProperty("modified_by.handle", null, propertyValue);
										this.MaintainUV("modified_by.handle", null, propertyValue);
									}
									else
									{
										if (!node.quiet) DisplayProperty("modified_by.title", null, null);
										if (!node.quiet) DisplayProperty("modified_by.handle", null, null);
										this.UserVariables.Remove("modified_by.title");
										this.UserVariables.Remove("modified_by.handle");
									}
									break;
								case "document_tree":
									// The version tree is only printed, one tab per level, as
									// "handle: displayname". No user variable is set, so quiet
									// mode produces nothing for this property.
									if (!node.quiet) WriteLine("document_tree=");
									foreach (XmlNode version in property.SelectNodes("./*"))
									{
										if (version.Name == "version" || version.Name == "preferred_version")
										{
											if (!node.quiet)
											{
												Write("\t");
												Write(version.SelectSingleNode("./handle/dsref").Attributes["handle"].Value);
												Write(": ");
												WriteLine(version.SelectSingleNode("./handle/dsref/displayname").InnerText);
											}
											foreach (XmlNode rendition in version.SelectNodes("./*"))
											{
												if (rendition.Name == "rendition" || rendition.Name == "preferred_rendition")
												{
													if (!node.quiet)
													{
														Write("\t\t");
														Write(rendition.SelectSingleNode("./handle/dsref").Attributes["handle"].Value);
														Write(": ");
														WriteLine(rendition.SelectSingleNode("./handle/dsref/displayname").InnerText);
													}
												}
											}
										}
									}
									break;
								case "parents":
									XmlNodeList parentList = property.SelectNodes("./dsref");
									// These names are removed first because the accumulating
									// helpers append to existing values and print a header only
									// when the variable is absent. Without the removal, old
									// parents would stay in front and no header would be printed.
									this.UserVariables.Remove("parents");
									this.UserVariables.Remove("parent.title");
									this.UserVariables.Remove("parent.handle");
									if (parentList != null && parentList.Count > 0)
									{
										this.PreviousProperties.Add("parents");
										this.PreviousProperties.Add("parent.title");
										this.PreviousProperties.Add("parent.handle");
										// Three passes keep each variable's lines together. For
										// parents A (h1) and B (h2), parent.title becomes
										// "\n\tA\n\tB" and parents becomes "\n\tA (h1)\n\tB (h2)".
										foreach (XmlNode parent in parentList)
										{
											propertyValue = parent.SelectSingleNode("./displayname").InnerText;
											// Display must come before Maintain: the display call
											// sees the variable missing and prints the header,
											// then the maintain call creates the variable, so
											// later entries print no header.
											if (!node.quiet) DisplayPropertyAccum("parent.title", null, propertyValue);
											this.MaintainUVAccum("parent.title", null, propertyValue);
										}
										foreach (XmlNode parent in parentList)
										{
											propertyValue = parent.Attributes["handle"].Value;
											if (!node.quiet) DisplayPropertyAccum("parent.handle", null, propertyValue);
											this.MaintainUVAccum("parent.handle", null, propertyValue);
										}
										foreach (XmlNode parent in parentList)
										{
											string recomposeAll = parent.SelectSingleNode("./displayname").InnerText + " (" + parent.Attributes["handle"].Value + ")";
											if (!node.quiet) DisplayPropertyAccum("parents", null, recomposeAll);
											this.MaintainUVAccum("parents", null, recomposeAll);
										}
									}
									break;
								case "children":
									XmlNodeList childList = property.SelectNodes("./dsref");
									this.UserVariables.Remove("children");
									if (childList != null && childList.Count > 0)
									{
										this.PreviousProperties.Add("children");
										foreach (XmlNode child in childList)
										{
											string recomposeAll = child.SelectSingleNode("./displayname").InnerText + " (" + child.Attributes["handle"].Value + ")";
											if (!node.quiet) DisplayPropertyAccum("children", null, recomposeAll);
											this.MaintainUVAccum("children", null, recomposeAll);
										}
									}
									break;
								case "acl":
									// Each ace becomes one line, such as "\"name\"(handle):
									// ReadProps WriteProps", accumulated into acl.
									XmlNodeList acl = property.SelectNodes("./ace");
									this.UserVariables.Remove("acl");
									if (acl != null && acl.Count > 0)
									{
										this.PreviousProperties.Add("acl");
										foreach (XmlNode ace in acl)
										{
											string printAce = "\"" + ace.SelectSingleNode("./principal/dsref/displayname").InnerText + "\"(" + ace.SelectSingleNode("./principal/dsref").Attributes["handle"].Value + "):";
											XmlNode grant = ace.SelectSingleNode("./grant");
											if (grant.SelectSingleNode("./readlinked") != null)
											{
												printAce += " ReadContent";
												// Each matched grant also sets
												// DocuXML.PermissionMode, so the final mode comes
												// from the last matching grant of the last ace.
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./readobject") != null)
											{
												printAce += " ReadProps";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./readhistory") != null)
											{
												printAce += " ReadHistory";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./writelinked") != null)
											{
												printAce += " WriteContent";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./writeobject") != null)
											{
												printAce += " WriteProps";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./manage") != null)
											{
												printAce += " Manage";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
											}
											if (grant.SelectSingleNode("./readers") != null)
											{
												printAce += " Reader";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
											}
											if (grant.SelectSingleNode("./writers") != null)
											{
												printAce += " Writer";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
											}
											if (grant.SelectSingleNode("./managers") != null)
											{
												printAce += " Manager";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
											}
											if (grant.SelectSingleNode("./searchers") != null)
											{
												printAce += " Searcher";
												this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
											}
											if (!node.quiet) DisplayPropertyAccum("acl", null, printAce);
											this.MaintainUVAccum("acl", null, printAce);
										}
									}
									break;
								case "sort_order":
									this.PreviousProperties.Add("sort_order");
									// The number is taken from the child "value" element, and
									// propType still allows date handling if a format is listed.
									propertyValue = property.SelectSingleNode("value").InnerText;
									if (!node.quiet) DisplayProperty("sort_order", propType, propertyValue);
									this.MaintainUV("sort_order", propType, propertyValue);
									break;
								case "lockdiscovery":
									// Without an activelock the object is unlocked, and the three
									// locked_by variables are removed instead of being emptied.
									XmlNode locked_by = property.SelectSingleNode("./activelock");
									if (locked_by != null)
									{
										this.PreviousProperties.Add("locked_by");
										this.PreviousProperties.Add("locked_by.title");
										this.PreviousProperties.Add("locked_by.handle");
										XmlNode lockOwner = locked_by.SelectSingleNode("./owner/dsref");
										propertyValue = lockOwner.SelectSingleNode("./displayname").InnerText;
										if (!node.quiet) DisplayProperty("locked_by.title", null, propertyValue);
										this.MaintainUV("locked_by.title", null, propertyValue);
										// locked_by and locked_by.title both hold the lock owner's
										// display name.
										this.MaintainUV("locked_by", null, propertyValue);
										propertyValue = lockOwner.Attributes["handle"].Value;
										if (!node.quiet) DisplayProperty("locked_by.handle", null, propertyValue);
										this.MaintainUV("locked_by.handle", null, propertyValue);
									}
									else
									{
										if (!node.quiet) DisplayProperty("locked_by.title", null, null);
										if (!node.quiet) DisplayProperty("locked_by.handle", null, null);
										this.UserVariables.Remove("locked_by");
										this.UserVariables.Remove("locked_by.title");
										this.UserVariables.Remove("locked_by.handle");
									}
									break;
								default:
									this.PreviousProperties.Add(propertyName);
									// InnerText joins all text under the element, so any nested
									// structure not handled above is flattened into one string.
									if (!node.quiet) DisplayProperty(propertyName, propType, property.InnerText);
									this.MaintainUV(propertyName, propType, property.InnerText);
									break;
							}
						}
						#endregion
					}
					else
					{
						// Without an OK propstat the command still succeeds. DSHandle and DSObject
						// are reset, but the registry is not cleared and the earlier user
						// variables remain.
						if (!node.quiet)
						{
							Write("No properties returned for ");
							WriteLine(uri);
						}
						this.SetVariable("DSHandle", 0);
						this.SetVariable("DSObject", string.Empty);
						return 0;
					}
				}
				catch (Exception ex)
				{
					// The exception text is added after any status messages, the command name goes
					// first and the registry error is set.
					if (string.IsNullOrEmpty(errorMessage))
					{
						// A missing expected node makes SelectSingleNode return null, and the
						// following member access throws into this handler.
						errorMessage = ex.Message;
					}
					else
					{
						errorMessage += ", " + ex.Message;
					}
					errorMessage = node.name + ": " + errorMessage;
					this.SetRegistryForError(node.name);
					return -1;
				}

				// success
				if (!string.IsNullOrEmpty(objectToPublish))
				{
					int handleIndex;
					// The int overload of CorrectHandle gives the numeric handle index for
					// DSHandle; its return value is not checked here.
					this.CorrectHandle(ref objectToPublish, out handleIndex);
					this.SetVariable("DSHandle", handleIndex);
					this.SetVariable("DSObject", objectToPublish);
				}
				else
				{
					this.SetVariable("DSHandle", 0);
					this.SetVariable("DSObject", string.Empty);
				}

				// Only this path clears the registry entry for the command and returns a null
				// errorMessage.
				this.SetRegistryClear(node.name);
				errorMessage = null;
				return 0;
			}
			#endregion
		}
		#endregion

		#region DisplayProperty
		/// <summary>
		/// Display and set a user variable both with same name, no accumulation
		/// </summary>
		/// <param name="name">Name of the property</param>
		/// <param name="propType">Type of property, uiso8601" or "rfc1123" or null for no interpretation</param>
		/// <param name="value">Value to set/display</param>
		void DisplayProperty(in string name, in string propType, in object value)
		{
			// no value
			if (value == null)
			{
				// A null value prints "name=[not set]" and ends there, so propType is not
				// consulted.
				Write(name);
				WriteLine("=[not set]");
				return;
			}

			// check for date formatting
			Write(name);
			Write("=");
			string formattedValue = value.ToString();
			if (propType != null)
			{
				// write date in UTC
				if (propType == "iso8601" || propType == "rfc1123")
				{
					// TryParse uses the current culture, and text without an offset is taken as
					// local time before conversion. If parsing fails, the raw text is printed
					// unchanged.
					if (DateTime.TryParse(formattedValue, out DateTime todate))
					{
						// The result always has the form yyyy-MM-ddTHH:mm:ssZ, formatted with the
						// invariant culture so the output does not depend on locale.
						formattedValue = todate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
					}
				}
			}
			WriteLine(formattedValue);
		}

		/// <summary>
		/// Display and set a user variable both with same name, no accumulation
		/// </summary>
		/// <param name="name">Name of the property</param>
		/// <param name="propType">Type of property, uiso8601" or "rfc1123" or null for no interpretation</param>
		/// <param name="value">Value to set/display</param>
		void MaintainUV(in string name, in string propType, in object value)
		{
			// User variable names are always stored lowercase, so "Owner.Title" and "owner.title"
			// are the same variable.
			string uvname = name.ToLower();

			// no value
			if (value == null)
			{
				// A null value leaves the variable present but empty rather than removing it.
				if (this.UserVariables.ContainsKey(uvname))
				{
					this.UserVariables[uvname] = string.Empty;
				}
				else
				{
					this.UserVariables.Add(uvname, string.Empty);
				}
				return;
			}

			// check for date formatting
			string formattedValue = value.ToString();
			if (propType != null)
			{
				// write date in UTC
				if (propType == "iso8601" || propType == "rfc1123")
				{
					// Same date rule as in DisplayProperty, so the stored text matches the printed
					// text.
					if (DateTime.TryParse(formattedValue, out DateTime todate))
					{
						formattedValue = todate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
					}
				}
			}
			if (this.UserVariables.ContainsKey(uvname))
			{
				this.UserVariables[uvname] = formattedValue;
			}
			else
			{
				this.UserVariables.Add(uvname, formattedValue);
			}
		}

		/// <summary>
		/// Display only a value without an extra CRLF, with continuing indentation.
		/// </summary>
		/// <param name="name">Name of the property</param>
		/// <param name="propType">Type of property, uiso8601" or "rfc1123" or null for no interpretation</param>
		/// <param name="value">Value to display</param>
		void DisplayPropertyAccum(in string name, in string propType, in object value)
		{
			string uvname = name.ToLower();
			// no value
			if (value == null)
			{
				// The "name=" header is printed only while the user variable does not exist yet.
				// That is why callers display each entry before maintaining it.
				if (!this.UserVariables.ContainsKey(uvname))
				{
					WriteLine(name + "=");
				}
				// Entries are printed indented by one tab under the header.
				this.WriteLine("\t" + "[not set]");
				return;
			}

			// check for date formatting
			if (!this.UserVariables.ContainsKey(uvname))
			{
				WriteLine(name + "=");
			}
			string formattedValue = value.ToString();
			if (propType != null)
			{
				// write date in UTC
				if (propType == "iso8601" || propType == "rfc1123")
				{
					if (DateTime.TryParse(formattedValue, out DateTime todate))
					{
						formattedValue = todate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
					}
				}
			}
			WriteLine("\t" + formattedValue);
		}

		/// <summary>
		/// Set a user variable accumulating into it, with continuing indentation
		/// </summary>
		/// <param name="name">Name of the property</param>
		/// <param name="propType">Type of property, uiso8601" or "rfc1123" or null for no interpretation</param>
		/// <param name="value">Value to maintain</param>
		void MaintainUVAccum(in string name, in string propType, in object value)
		{
			string uvname = name.ToLower();

			// no value
			if (value == null)
			{
				if (this.UserVariables.ContainsKey(uvname))
				{
					// A null value appends an empty entry, that is, only the "\n\t" separator.
					this.UserVariables[uvname] = this.UserVariables[uvname].ToString() + "\n\t";
				}
				else
				{
					this.UserVariables.Add(uvname, "\n\t");
				}
				return;
			}

			// check for date formatting
			string formattedValue = value.ToString();
			if (propType != null)
			{
				// write date in UTC
				if (propType == "iso8601" || propType == "rfc1123")
				{
					if (DateTime.TryParse(formattedValue, out DateTime todate))
					{
						formattedValue = todate.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
					}
				}
			}
			if (this.UserVariables.ContainsKey(uvname))
			{
				// Every entry, the first included, is prefixed with "\n\t". A two-entry value is
				// therefore "\n\tfirst\n\tsecond", matching the indented console form.
				this.UserVariables[uvname] = this.UserVariables[uvname].ToString() + "\n\t" + formattedValue;
			}
			else
			{
				this.UserVariables.Add(uvname, "\n\t" + formattedValue);
			}
		}
		#endregion

		#region parse versions
		/// <summary>
		/// Reads the remaining words on the line. "#" starts a comment that discards the rest of
		/// the line, "-link" sets linked, and the first plain word becomes the only argument.
		/// Returns null with errorMessage set on a help request, an unknown option or a second
		/// argument.
		/// </summary>
		CommandNode ParseGetSchema(out string errorMessage)
		{
			// fundamental unit
			CommandNode command = new CommandNode(TokenType._GetSchema, EvalGetSchema, this.lex.TokenContents, this.lex.LineNumber);

			// more tokens on line specify options
			for (string option = lex.NextWordOnLine(); !string.IsNullOrEmpty(option); option = lex.NextWordOnLine())
			{
				if (option.StartsWith("#"))
				{
					// throw away the comment
					lex.RestOfLine();
					option = null;
					break;
				}
				else if (string.Equals("-link", option, StringComparison.OrdinalIgnoreCase))
				{
					command.linked = true;
				}
				else if (string.Equals("-help", option, StringComparison.OrdinalIgnoreCase) || string.Equals("-h", option, StringComparison.OrdinalIgnoreCase) || string.Equals(option, "-?"))
				{
					// A help request opens the manual section and then stops parsing by returning
					// null, with a message instead of a syntax error.
					DorsaZo.OpenManualSection(command.name);
					errorMessage = "Parsing stopped by 'help' request";
					return null;
				}
				else if (option.StartsWith("-"))
				{
					errorMessage = "Syntax error: " + command.name + ": do not understand option: " + option;
					return null;
				}
				else if (command.args.Count == 0)
				{
					// Only one positional argument is accepted, and a second one fails below as
					// excess arguments.
					command.args.Add(option);
				}
				else
				{
					errorMessage = "Syntax error: " + command.name + ": excess arguments";
					return null;
				}
			}

			errorMessage = null;
			return command;
		}
		#endregion
	}
}
