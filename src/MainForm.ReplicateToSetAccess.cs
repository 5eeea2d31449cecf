using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace DorsaZo
{
public partial class MainForm : Form
	{

/// <summary>
/// Copies the collection sourceCollHandle, its properties and, recursively, its documents and
/// sub-collections into destParentHandle on destServer, reading through the current DocuXML
/// session. Each collection created appends the pair (source handle, destination handle) to
/// DSResultHandle. Returns 0, or -1 with errorMessage set; whatever was already created on
/// destServer stays there.
/// </summary>
private int ReplicateCollection(CommandNode node, string sourceCollHandle, string destParentHandle, ObrefenHttpXML destServer, out string errorMessage)
	{
	HashSet<string>	PropsToGet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname"};

	int	resultsCount = DSResultCount;			// how many handles in table
	int	num_entries = 0;						// how many handle-handle pairs we are adding
	// DSResultHandle must be non-null on entry, since ArrayList's collection constructor throws on
	// null. The updated array is stored back before members are visited, so nested calls append
	// their pairs after this one.
	ArrayList handles = new ArrayList(DSResultHandle);

	string	propName;
	string 	qualifier;
	// Handles have the form class-id, so "Collection-12" gives class "Collection". ClarifyClasses
	// is looked up by the lowercased class name.
	string	destCollClass = sourceCollHandle.Split('-')[0];	// get the class and ignore the id#
	if (!destServer.ClarifyClasses.ContainsKey(destCollClass.ToLower()))
		{
		errorMessage = node.name + ": Destination server does not have a matching object class " + destCollClass;
		return -1;
		}
	// compose the list of properties we need to retrieve: all properties for this object class are of interest
	AddProperties(PropsToGet, destCollClass, this.DocuXML);

	if(!node.quiet)
		{
		WriteTimestamp();
		WriteLine("Querying item properties: " + sourceCollHandle);
		}

	XmlDocument results;		// response to PROPFIND request
	try
		{
		// Depth "0" fetches only the collection itself; the depth "1" request below also returns
		// its members.
		results = DocuXML.DoPropFind(sourceCollHandle, PropsToGet, "0", out errorMessage);
		}
	catch (Exception ex)
		{
		errorMessage = node.name + ": Unable to retrieve properties for " + sourceCollHandle + "\n" + ex.Message;
		return -1;
		}
	if (results == null)
		{
		errorMessage = node.name + ": No properties retrieved for " + sourceCollHandle;
		return -1;
		}

	List<DSObj> objList = DocuXML.ParsePropfind(results, out errorMessage);
	if (objList == null || objList.Count < 1)
		{
		errorMessage = node.name + ": Do not understand server response to PROPFIND for handle \"" + sourceCollHandle + "\": " + errorMessage;
		return -1;
		}
	Dictionary<string, string> sourceProps = new Dictionary<string, string>();
	string destClass = destCollClass.ToLower();
	DSObj sourceMetadata = objList[0];
	// displayname goes in first and the ContainsKey check below keeps it, so Title wins over any
	// displayname in the property list.
	sourceProps.Add("displayname", sourceMetadata.Title); // Add Title first
	foreach (KeyValuePair<string, string> pair in sourceMetadata.properties)
		{
		if (String.IsNullOrEmpty(pair.Value))
			{
			continue;
			}
		propName = pair.Key;
		if (ExcludedProperties.Contains(propName))			// skip properties that should be ignored
			{
			continue;
			}
		qualifier = destClass + "." + propName.ToLower();
		// If the service is the same, keep the property; otherwise keep it only if the destination server
		// has a mapping for class.propName.
		if (!(DocuXML == destServer) && !destServer.ClarifyProperties.ContainsKey(qualifier))
			{
			continue;
			}
		// Avoid duplicate entries
		if (!sourceProps.ContainsKey(propName))
			{
			sourceProps.Add(propName, pair.Value);
			}
		}


	string destCollHandle = destServer.DoMkdir(destParentHandle, sourceProps, destCollClass, out errorMessage);
	if (String.IsNullOrEmpty(destCollHandle))
		{
		errorMessage = node.name + ": Do not understand server response to MKDIR(" + destCollClass + ") for handle \"" + destParentHandle + "\": " + errorMessage;
		return -1;
		}

	if (!node.quiet)
		{
		WriteLine(objList[0].Title + " (" + destCollHandle + ")");
		}

	// Record the source-destination handles
	num_entries += 1;
	handles.Add(sourceCollHandle);
	// Record the source-destination handles
	num_entries += 1;
	handles.Add(destCollHandle);
	// The count is based on the value captured at entry plus two per collection: entering with 4
	// gives 6.
	DSResultCount = resultsCount + num_entries;
	DSResultHandle = (String[])handles.ToArray(typeof(string));
	
	// At this point we have created the destination collection. Now get the contents of the source collection. Note slightly different
	// property list.
	PropsToGet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname" };

	try
		{
		results = DocuXML.DoPropFind(sourceCollHandle, PropsToGet, "1", out errorMessage);
		}
	catch (Exception ex)
		{
		errorMessage = node.name + ": Unable to retrieve properties for " + sourceCollHandle + "\n" + ex.Message;
		return -1;
		}
	if (results == null)
		{
		errorMessage = node.name + ": No properties retrieved for " + sourceCollHandle;
		return -1;
		}
	objList = DocuXML.ParsePropfind(results, out errorMessage);
	if (objList == null || objList.Count < 1)
		{
		errorMessage = node.name + ": Do not understand server response to PROPFIND for handle \"" + sourceCollHandle + "\": " + errorMessage;
		return -1;
		}
	// Sort by handle. This is known to work for this form of handle (class-id).
	objList.Sort();

	foreach (DSObj item in objList)
		{
		string itemHandle = item.Handle;
		// The depth "1" listing includes the collection itself, which must be skipped or the
		// recursion never ends.
		if (item.Handle == sourceCollHandle)			// don't recurse on ourself
			{
			continue;
			}

		bool	is_document, is_collection;

		// destCollClass is reused for the member's class and then replaced by its mapped name from
		// ClarifyClasses.
		errorMessage = CorrectHandle(ref itemHandle, out destCollClass);
		if (errorMessage == null)				// if null, then everything is OK
			{
			if (this.DocuXML.ClarifyClasses.ContainsKey(destCollClass.ToLower()))
				{
				destCollClass = DocuXML.ClarifyClasses[destCollClass.ToLower()];
				is_document = this.DocuXML.ClassDocument.Contains(destCollClass);
				is_collection = this.DocuXML.ClassCollection.Contains(destCollClass);
				// A member that is neither document nor collection is reported, even with quiet
				// set, and skipped without failing the copy; an unrecognised class or bad handle
				// fails the whole copy.
				if (!is_document && !is_collection)
					{
					WriteTimestamp();
					WriteLine("Do not know how to replicate object with handle: " + itemHandle + " (skipped)");
					continue;
					}
				}
			else
				{
				errorMessage = node.name + ": Object class not recognized; handle: " + itemHandle;
				SetRegistryForError(node.name);
				return -1;
				}
			}
		else
			{
			errorMessage = node.name + ": Problem canonicalizing handle: " + itemHandle;
			SetRegistryForError(node.name);
			return -1;
			}

		// A class listed as both document and collection gets both treatments.
		if (is_document)
			{
			// Any failure in a member ends the whole replication with that member's errorMessage.
			if (-1 == ReplicateDocument(node, itemHandle, destCollHandle, destServer, out errorMessage))
				{
				return -1;
				}
			}
		// Recurse on collections
		if (is_collection)
			{
			if (-1 == ReplicateCollection(node, itemHandle, destCollHandle, destServer, out errorMessage))
				{
				return -1;
				}
			}
		}
	errorMessage = null;
	return 0;
	}

/// <summary>
/// Adds the mapped property name of every ClarifyProperties key starting with "class.": handleClass
/// "Collection" matches keys beginning "collection.". Excluded names are never added, and the set's
/// own comparer decides duplicates.
/// </summary>
private void AddProperties(HashSet<string> props, string handleClass, ObrefenHttpXML context)
	{
	String classQualifier = handleClass.ToLower() + ".";
	foreach (String wantQualifier in context.ClarifyProperties.Keys)
		{
		if (wantQualifier.StartsWith(classQualifier))
			{
			String wantProp = context.ClarifyProperties[wantQualifier];
			if (!ExcludedProperties.Contains(wantProp))			// skip properties that should be ignored
				{
				if (!props.Contains(wantProp))
					{
					props.Add(wantProp);
					}
				}
			}
		}
	}


/// <summary>
/// Finds a session by name after variable substitution. An exact match on the lowercased name wins,
/// so Contexts keys must be lowercase for it to hit. Otherwise the name is a case-insensitive
/// prefix of each key's part before the first '/', and must match exactly one key; none or several
/// return null with errorMessage set.
/// </summary>
private ObrefenHttpXML GetContext(string wanted, out string errorMessage)
	{
	string name = Substitute(wanted).ToString().ToLower();
	if (Contexts.ContainsKey(name))
		{
		errorMessage = null;
		return Contexts[name];
		}
	// Try a 'partial' match
	int	matchCount = 0;
	ObrefenHttpXML matchContext = null;
	foreach (KeyValuePair<string, ObrefenHttpXML> pair in Contexts)
		{
		string[] oneEntry = pair.Key.Split('/');
		if (oneEntry[0].StartsWith(name, StringComparison.OrdinalIgnoreCase))
			{
			matchCount += 1;
			matchContext = pair.Value;
			}
		}
	if (matchCount == 1)
		{
		errorMessage = null;
		return matchContext;
		}
	if (matchCount > 1)
		{
		errorMessage = "Multiple contexts found which match " + wanted;
		return null;
		}

	errorMessage = "No context found which matches " + wanted;
	return null;
	}

/// <summary>
/// Returns null when the request or parse fails, with errorMessage set where a reason is known, and
/// an empty string when the item has no revision_comments property. Only the first entry of the
/// depth "1" response is read.
/// </summary>
private string GetVersionComments(ObrefenHttpXML session, string handle, out string errorMessage)
	{
	string versionComments = String.Empty;
	HashSet<string> namesToGet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "revision_comments" };
	XmlDocument results;				// response to PROPFIND request
	try
		{
		results = session.DoPropFind(handle, namesToGet, "1", out errorMessage);
		}
	catch (Exception ex)
		{
		errorMessage = "Unable to retrieve properties for " + handle + "\n" + ex.Message;
		// Ignore the error.
		return null;
		}
	if (results == null)
		{
		// Ignore the error.
		return null;
		}
	List<DSObj> rawMetadata = session.ParsePropfind(results, out errorMessage);
	if (rawMetadata == null || rawMetadata.Count == 0)
		{
		errorMessage = "Do not understand server response to PROPFIND for handle \"" + handle + "\": " + errorMessage;
		// Ignore the error.
		return null;
		}
	DSObj item = rawMetadata[0];
	if (item.properties.ContainsKey("revision_comments"))		// property got renamed for getting version history
		{
		versionComments = item.properties["revision_comments"];
		}
	errorMessage = null;
	return versionComments;
	}


/// <summary>
/// Accepts at most one argument; a trailing comment is allowed, anything else is excess.
/// </summary>
private CommandNode ParseResumeOnError(out string errorMessage)
	{
	CommandNode node = new CommandNode(TokenType._ResumeOnError, EvalResumeOnError, lex.TokenContents, lex.LineNumber);
	if (lex.NextOnLine() && lex.Token != TokenType.Comment)
		{
		node.args.Add(Dequote(lex.TokenContents));
		}
	if (lex.NextOnLine() && lex.Token != TokenType.Comment)
		{
		errorMessage = "Syntax error: " + node.name + ": excess arguments";
		return null;
		}
	errorMessage = null;
	return node;
	}

// Changes whether script continues executing after error condition
private int EvalResumeOnError(CommandNode node, out string errorMessage)
	{
	if (!isRunning)
		{
		errorMessage = "User abort";
		return -1;
		}

	errorMessage = null;
	// With no argument the setting is printed and nothing changes. An unrecognised value leaves
	// ResumeOnError as it was and returns -1; this evaluator does not call SetRegistryForError.
	if (node.args.Count == 0)
		{
		WriteLine("ResumeOnError " + (ResumeOnError ? "on" : "off"));
		return 0;
		}
	if (node.args.Count == 1)
		{
		string val = Substitute(node.args[0]).ToString();
		if (val.Equals("on", StringComparison.OrdinalIgnoreCase) || val.Equals("true", StringComparison.OrdinalIgnoreCase) ||
				val.Equals("yes", StringComparison.OrdinalIgnoreCase) || val.Equals("1", StringComparison.OrdinalIgnoreCase))
			{
			ResumeOnError = true;
			}
		else if (val.Equals("off", StringComparison.OrdinalIgnoreCase) || val.Equals("false", StringComparison.OrdinalIgnoreCase) ||
				val.Equals("no", StringComparison.OrdinalIgnoreCase) || val.Equals("0", StringComparison.OrdinalIgnoreCase))
			{
			ResumeOnError = false;
			}
		else
			{
			errorMessage = "Invalid ResumeOnError flag: " + val;
			}
		}
	else
		{
		errorMessage = "Invalid ResumeOnError command";
		}
	if (errorMessage != null)
		{
		WriteLine(errorMessage);
		return -1;
		}
	return 0;
	}

/// <summary>
/// Comparisons are kept as written; operators are split out only at evaluation. Help opens the
/// manual and ends parsing with errorMessage set.
/// </summary>
private CommandNode ParseSearch(out string errorMessage)
	{
	CommandNode node = new CommandNode(TokenType._Search, EvalSearch, lex.TokenContents, lex.LineNumber);
	string option = lex.NextWordOnLine();
	while (!String.IsNullOrEmpty(option))
		{
		if (option.StartsWith("#"))	// Treat "#" as start of comment, to end of line
			{
			lex.RestOfLine();
			option = null;			// fake EOLN
			break;
			}
		// page=, sortby= and -xdb are tested before the general checks so they get a "not
		// supported" message instead of being taken as a property or unknown option.
		if(option.StartsWith("page="))
			{
			errorMessage = "Syntax error: " + node.name + ": Option not supported: " + option;
			return null;
			}
		if (option.StartsWith("sortby="))
			{
			errorMessage = "Syntax error: " + node.name + ": Option not supported: " + option;
			return null;
			}
		if (option.StartsWith("-xdb"))
			{
			errorMessage = "Syntax error: " + node.name + ": Option not supported: " + option;
			return null;
			}

		if (String.Equals("-quiet", option, StringComparison.OrdinalIgnoreCase) ||
				String.Equals("-q", option, StringComparison.OrdinalIgnoreCase))
			{
			node.quiet = true;
			}
		else if (String.Equals("-help", option, StringComparison.OrdinalIgnoreCase) ||
				String.Equals("-h", option, StringComparison.OrdinalIgnoreCase) ||
				String.Equals(option, "-?"))
			{
			// Launch the manual (rather than printing a brief screen here).
			DorsaZo.OpenManualSection(node.name);
			errorMessage = "Parsing stopped by 'help' request";
			return null;
			}
		else if (option.StartsWith("-"))
			{
			errorMessage = "Syntax error: " + node.name + ": Do not understand option " + option;
			return null;
			}
		else
			{
			// Only the first bare word becomes a title, e.g. "Report" is searched as title=Report;
			// a second bare word is an error.
			if (!option.Contains("=") && !option.Contains("<") && !option.Contains(">"))
				{
				if (node.args.Count == 0)		// make the first option the title
					{
					option = "title=" + option;
					}
				else
					{
					errorMessage = "Syntax error: " + node.name + ": property missing '='; should be: propName=propValue[,propValue ...]";
					return null;
					}
				}
			node.args.Add(option);
			}

		option = lex.NextWordOnLine();
		}
	if (node.args.Count == 0)
		{
		errorMessage = "Syntax error: " + node.name + ": at least one property must be specified";
		return null;
		}
	errorMessage = null;				// Valid
	return node;
	}

// Evaluator for the Search command.
// The entire command should be a single token of non-white-space tokens (so as to permit spaces that might be embedded in a property value, and
// also because the grammar for one variant of this command is soo obscure and EOLN is the token terminator (so this is the only option.)
private int EvalSearch(CommandNode node, out string errorMessage)
	{
	if (this.DocuXML == null)
		{
		errorMessage = "Not logged in";
		SetRegistryForError(node.name);
		return -1;
		}

	// Only the first comma-separated value of the last entity= argument chooses the class used to
	// map property names. The entity argument itself is still sent as a comparison below.
	string rootClass = "File";
	int k;
	for (k = 0; k < node.args.Count; k++)
		{
		string[] propValue = ((String)node.args[k]).Split(new char[] { '=' }, 2);
		if (propValue[0].Equals("entity", StringComparison.OrdinalIgnoreCase))
			{
			rootClass = propValue[1].Split(new char[] { ',' }, 2)[0].Trim();
			}
		}
	string	rootQualifier = rootClass.ToLower();

	/*
	Entity (0..1) specifies one or more object types. Valid values include only the class names that are defined in the Clarify XML configuration file used with the WebDAV server. The default object type is File.
	If you do not specify a value for entity, the search returns document results by default.
	*/
	HashSet<ObrefenHttpXML.PropComparison> propComparisons = new HashSet<ObrefenHttpXML.PropComparison>();
	for (int k2 = 0; k2 < node.args.Count; k2++)
		{
		TokenType req;
		string	comparison;
		string str = node.args[k2].ToString();
		// Two-character operators are tested before "<", ">" and "=", so "size>=100" is read as >=
		// and not as >. Each test looks anywhere in the string, so the first operator in this list
		// wins even when it appears inside the value.
		if (str.Contains("<="))
			{
			req = TokenType.LessOrEqual;
			comparison = "<=";
			}
		else if (str.Contains(">="))
			{
			req = TokenType.GreaterOrEqual;
			comparison = ">=";
			}
		else if (str.Contains("<>"))
			{
			req = TokenType.NotEquals;
			comparison = "<>";
			}
		else if (str.Contains("!="))
			{
			req = TokenType.NotEquals;
			comparison = "!=";
			}
		else if (str.Contains("<"))
			{
			req = TokenType.LessThan;
			comparison = "<";
			}
		else if (str.Contains(">"))
			{
			req = TokenType.GreaterThan;
			comparison = ">";
			}
		else if (str.Contains("="))
			{
			req = TokenType.Equals;
			comparison = "=";
			}
		else
			{
			errorMessage = "Unknown or missing comparison";
			SetRegistryForError(node.name);
			return -1;
			}

		// Limiting the split to two parts keeps later operator text in the value: "a=b=c" gives
		// name "a" and value "b=c".
		string[] cp = ((String)node.args[k2]).Split(new string[] { comparison }, 2, StringSplitOptions.None);
		string value = Substitute(cp[1]).ToString();
		string propName = cp[0];

		// Names that are search modifiers or have no mapping for this class are sent exactly as
		// typed.
		if (!SearchModifiers.Contains(propName.ToLower()) && DocuXML.ClarifyProperties.ContainsKey(rootQualifier +"."+propName.ToLower()))
			{
			propName = DocuXML.ClarifyProperties[rootQualifier + "." + propName.ToLower()];
			// lookup common name of property and see what its format is (keyed "class.property")
			string qualifier = rootQualifier + "." + propName.ToLower();
			if (this.DocuXML.PropertyFormat.ContainsKey(qualifier))
				{
				string propFormat = this.DocuXML.PropertyFormat[qualifier];
				if (propFormat == "iso8601")
					{
					// convert value to UTC
					DateTime parsedTime;
					// The value is read as local time and sent as UTC; a value that does not parse
					// is sent unchanged.
					if(DateTime.TryParse(value, out parsedTime))
						{
						DateTime utcTime = parsedTime.ToUniversalTime();
						value = utcTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
						}
					}
				else if (propFormat == "rfc1123")
					{
					// convert value to UTC
					DateTime parsedTime;
					if (DateTime.TryParse(value, out parsedTime))
						{
						DateTime utcTime = parsedTime.ToUniversalTime();
						value = utcTime.ToString("ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture);
						}
					}
				}
			}

		ObrefenHttpXML.PropComparison pc = new ObrefenHttpXML.PropComparison
			{
			propName = propName,
			oper = req,
			propValues = new string[] { value }
			};
		propComparisons.Add(pc);
		}

	// The search covers only the session's current collection.
	XmlDocument viewXMLPDocument = this.DocuXML.DoSearch(DocuXML.CurrentCollection, propComparisons, out errorMessage);
	if (viewXMLPDocument == null)
		{
		errorMessage = node.name + ": " + errorMessage;
		SetRegistryForError(node.name);
		// A failed search clears earlier hits as well.
		DSSearchHitCount = 0;
		DSSearchHitHandle = null;
		return -1;
		}
	List<DSObj> items = this.DocuXML.ParsePropfind(viewXMLPDocument, out errorMessage);
	if (items == null)
		{
		errorMessage = node.name + ": " + errorMessage;
		SetRegistryForError(node.name);
		DSSearchHitCount = 0;
		DSSearchHitHandle = null;
		return -1;
		}
	int num_entries = items.Count;
	ArrayList handles = new ArrayList(num_entries);

	if (!node.quiet)
		{
		Write("Search result: ");
		Write(num_entries.ToString());
		WriteLine(" hits");
		WriteLine();
		}

	foreach (DSObj onedsobj in items)
		{
		string handle = onedsobj.Handle;
		handles.Add(handle);
		if (!node.quiet)
			{
			Write(onedsobj.Handle);
			Write(" (");
			// The size comes from getcontentlength; memberlength, shown as an item count, is used
			// only when there is no content length.
			if (onedsobj.properties.ContainsKey("getcontentlength"))
				{
				long len;
				String l = onedsobj.properties["getcontentlength"];
				if (Int64.TryParse(l, out len))
					{
					Write(FormatSize(len));
					}
				else
					{
					Write("?? bytes");
					}
				Write(", ");
				}
			else if (onedsobj.properties.ContainsKey("memberlength"))
				{
				Write(onedsobj.properties["memberlength"]);
				Write(" items, ");
				}
			if (onedsobj.properties.ContainsKey("creationdate"))
				{
				Write("created ");
				DateTime created;
				String c = onedsobj.properties["creationdate"];
				if (DateTime.TryParse(c, out created))
					{
					DateTime myTime = created.ToLocalTime();
					Write(myTime.ToString("M/d/yyyy HH:mm:ss"));
					}
				else
					{
					Write("??/??/???? ??:??:??");
					}
				}
			if (onedsobj.properties.ContainsKey("getlastmodified"))
				{
				Write(", modified ");
				DateTime modified;
				String m = onedsobj.properties["getlastmodified"];
				if (DateTime.TryParse(m, out modified))
					{
					DateTime myTime = modified.ToLocalTime();
					Write(myTime.ToString("M/d/yyyy HH:mm:ss"));
					}
				else
					{
					Write("??/??/???? ??:??:??");
					}
				}
			WriteLine(")");

			Write(" Title: ");
			WriteLine(onedsobj.Title);

			if (onedsobj.properties.ContainsKey("summary"))
				{
				Write(" Summary: ");
				WriteLine(onedsobj.properties["summary"]);
				}
			else
				{
				WriteLine(" Summary: ");
				}

			if (onedsobj.properties.ContainsKey("entityowner"))
				{
				Write(" Owner: ");
				WriteLine(onedsobj.properties["entityowner"]);
				}
			else
				{
				WriteLine(" Owner: ");
				}

			if (onedsobj.properties.ContainsKey("document"))				// only documents
				{
				Write(" Filename: ");
				WriteLine(onedsobj.properties["document"]);
				if (onedsobj.properties.ContainsKey("locked_by"))				// only documents
					{
					WriteLine(" Locked: Yes");
					Write(" Locked by: ");
					WriteLine(onedsobj.properties["locked_by"]);
					}
				else
					{
					WriteLine(" Locked: No");
					}
				if (onedsobj.properties.ContainsKey("getcontenttype"))			// only documents
					{
					Write(" MIME type: ");
					WriteLine(onedsobj.properties["getcontenttype"]);
					}
				}
			// Now print each custom property that was part of the search
			foreach(ObrefenHttpXML.PropComparison pc in propComparisons)
				{
				if (onedsobj.properties.ContainsKey(pc.propName))
					{
					Write(" " + pc.propName + ": ");
					WriteLine(onedsobj.properties[pc.propName]);
					}
				}
			}
		}

	// A successful search replaces earlier hits. With no hits the handle array is null, not empty.
	// DSHandle receives the hit count.
	DSSearchHitCount = num_entries;
	if (num_entries > 0)
		{
		DSSearchHitHandle = (String[])handles.ToArray(typeof(string));
		}
	else
		{
		DSSearchHitHandle = null;
		}

	SetVariable("DSHandle", num_entries);
	SetRegistryClear(node.name);
	errorMessage = null;
	return 0;
	}

/// <summary>
/// The first non-option word is the handle and must not start with '-'. Every later word must be a
/// clause "+name:", "-name:", "=name:" or "purge:". -quiet and -help are checked first at any
/// position, so they are never taken as handle or clause. A handle and at least one clause are
/// required.
/// </summary>
private CommandNode ParseSetAccess(out string errorMessage)
	{
	CommandNode node = new CommandNode(TokenType._SetAccess, EvalSetAccess, lex.TokenContents, lex.LineNumber);
	string option = lex.NextWordOnLine();
	while (!String.IsNullOrEmpty(option))
		{
		if (option.StartsWith("#"))	// Treat "#" as start of comment, to end of line
			{
			lex.RestOfLine();
			option = null;			// fake EOLN
			break;
			}

		if (String.Equals("-quiet", option, StringComparison.OrdinalIgnoreCase) ||
			String.Equals("-q", option, StringComparison.OrdinalIgnoreCase))
			{
			node.quiet = true;
			}
		else if (String.Equals("-help", option, StringComparison.OrdinalIgnoreCase) ||
				String.Equals("-h", option, StringComparison.OrdinalIgnoreCase) ||
				String.Equals(option, "-?"))
			{
			// Launch the manual (rather than printing a brief screen here).
			DorsaZo.OpenManualSection(node.name);
			errorMessage = "Parsing stopped by 'help' request";
			return null;
			}
		else
			{
			if (node.args.Count == 0)		// first argument is raw handle. That is not validated until evaluate time
				{
				if (option.StartsWith("-"))
					{
					errorMessage = "Syntax error: " + node.name + ": Do not understand option " + option;
					return null;
					}
				node.args.Add(option);
				}
			else if(							// remaining arguments must start with +/-/= followed by a user clause
				   option.StartsWith("+readProps:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-readProps:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=readProps:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+readContent:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-readContent:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=readContent:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+reader:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-reader:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=reader:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+readHistory:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-readHistory:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=readhistory:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+writeProps:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-writeProps:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=writeProps:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+writeContent:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-writeContent:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=writeContent:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+writer:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-writer:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=writer:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+searcher:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-searcher:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=searcher:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+manager:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-manager:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=manager:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("+manage:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("-manage:", StringComparison.OrdinalIgnoreCase) || option.StartsWith("=manage:", StringComparison.OrdinalIgnoreCase) ||
						option.StartsWith("purge:", StringComparison.OrdinalIgnoreCase))
				{
				node.args.Add(option);
				}
			else					// anything else is not valid
				{
				errorMessage = "Syntax error: " + node.name + ": Do not understand argument " + option;
				return null;
				}
			}
		option = lex.NextWordOnLine();
		}

	// Missing args generates SyntaxError
	if (node.args.Count == 0)
		{
		errorMessage = "Syntax error: " + node.name + ": missing handle value and ACL commands";
		return null;
		}
	if (node.args.Count == 1)
		{
		errorMessage = "Syntax error: " + node.name + ": missing ACL commands";
		return null;
		}

	errorMessage = null;
	return node;
	}

// Evaluator for the SetAccess command
// Grammar is: SetAccess DSHandle [+/-readProps/readContent/searcher/writeProps/writeContent/reader/writer:user1,user2,whatever]...
private int EvalSetAccess(CommandNode node, out string errorMessage)
	{
	if (!this.isRunning)
		{
		errorMessage = "User abort";
		SetRegistryForError(node.name);
		return -1;
		}

	if (this.DocuXML == null)
		{
		errorMessage = "Not logged in";
		SetRegistryForError(node.name);
		return -1;
		}

	if (!this.DocuXML.IsVersionOrNewer("7.5"))
		{
		errorMessage = node.name + " command requires DocuShare version 7.5 or higher.";
		SetRegistryForError(node.name);
		return -1;
		}

	string targetHandle = Substitute(node.args[0]).ToString();
	int targetId;
	// CorrectHandle canonicalises targetHandle in place and gives the numeric id later stored in
	// DSHandle.
	errorMessage = CorrectHandle(ref targetHandle, out targetId);
	if (errorMessage != null)
		{
		// Redundant but ensure message includes command name
		errorMessage = node.name + ": " + errorMessage;
		SetRegistryForError(node.name);
		return -1;
		}

	// PROPFIND the target to get its ACL
	HashSet<string> propertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "acl" };
	XmlDocument results = this.DocuXML.DoPropFind(targetHandle, propertyNames, null, out errorMessage);
	if (results == null)
		{
		errorMessage = node.name + ": While retrieving ACL for " + targetHandle + ": " + errorMessage;
		SetRegistryForError(node.name);
		return -1;
		}

	// At present, the Foldermod ProcessXML code wants a change fragment that must contain any existing handles, even if just to visit
	// them and restate their entire ACL. Because we can only have one readobject list and one writeobject list, we cannot use the
	// '+' operator at this point. Instead, plan to construct an entire ACL XML doc, starting with a copy of the current ACL. A little
	// inefficient but should work.
	// Use XML verbosity in the <ace> XML rather than compressing it down as per ObrefenHttpXML.HttpAddACE()
	StringBuilder aclXML = new StringBuilder();
	// The whole ACL is rebuilt from the current one because the change must restate every existing
	// principal. Only the ten grant kinds tested below are copied, so any other child of a grant
	// is dropped.
	aclXML.Append("<acl handle=\"" + targetHandle + "\">");

	// These responses should be atomic.
	foreach (XmlNode response in results.SelectNodes("/multistatus/response/propstat"))
		{
		XmlNode OneStatus = response.SelectSingleNode("./status");
		string status = OneStatus.InnerText;
		if (ObrefenHttpXML.HTTPOK.IsMatch(status))
			{
			XmlNode aclListNode = response.SelectSingleNode("./prop/acl");
			if (aclListNode == null)
				{
				errorMessage = node.name + ": No ACL returned for " + targetHandle;
				SetRegistryForError(node.name);
				return -1;
				}
			// Outer Node is DAVNS::acl; we need to create one ACE node for each existing user
			foreach (XmlNode aceNode in response.SelectNodes("./prop/acl/*"))
				{
				// DAV:acl already has the dsref/@handle so just extract it
				string principalHandle = aceNode.SelectSingleNode("./principal/dsref").Attributes["handle"].InnerText;
				aclXML.Append("<ace><principal><dsref handle=\"" + principalHandle + "\"></dsref></principal><grant>");
				XmlNode grantNode = aceNode.SelectSingleNode("./grant");
				if (grantNode.SelectSingleNode("./readobject") != null)
					{
					aclXML.Append("<readobject/>");
					// PermissionMode is set as a side effect of reading the ACL. The last
					// recognised grant seen decides whether the server is treated as 6-level or
					// 3-level, and an ACL with no recognised grants leaves the previous mode in
					// place. The clause checks below depend on this.
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./readlinked") != null)
					{
					aclXML.Append("<readlinked/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./readhistory") != null)
					{
					aclXML.Append("<readhistory/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./writeobject") != null)
					{
					aclXML.Append("<writeobject/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./writelinked") != null)
					{
					aclXML.Append("<writelinked/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./manage") != null)
					{
					aclXML.Append("<manage/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Six;
					}
				if (grantNode.SelectSingleNode("./readers") != null)
					{
					aclXML.Append("<readers/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
					}
				if (grantNode.SelectSingleNode("./writers") != null)
					{
					aclXML.Append("<writers/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
					}
				if (grantNode.SelectSingleNode("./managers") != null)
					{
					aclXML.Append("<managers/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
					}
				if (grantNode.SelectSingleNode("./searchers") != null)
					{
					aclXML.Append("<searchers/>");
					this.DocuXML.PermissionMode = ObrefenHttpXML.PermissionEnum.Three;
					}
				aclXML.Append("</grant></ace>");
				}
			}
		}
	aclXML.Append("</acl>");
	// The fragment is created from the PROPFIND document, which owns every node edited later.
	XmlDocumentFragment acl = results.CreateDocumentFragment();
	acl.InnerXml = aclXML.ToString();

	if (node.args.Count > 1)
		{
		// Apply the requested changes to the acl
		for (int i = 1; i < node.args.Count; i++)
			{
			// Clauses are applied left to right on the same fragment, so a later clause sees the
			// effect of an earlier one: "=reader:a" then "+reader:b" leaves both a and b as
			// readers. The parser only accepts clauses containing ':', so parsedItem always has
			// two elements.
			string[] parsedItem = node.args[i].ToString().Split(new char[] { ':' }, 2);
			string[] users = Substitute(parsedItem[1]).ToString().Split(new char[] { ',' });
			// purge removes each listed principal from the ACL entirely, whatever grants it held.
			if (parsedItem[0].Equals("purge", StringComparison.OrdinalIgnoreCase))
				{
				foreach (string u in users)
					{
					string uh = u;
					errorMessage = CorrectHandle(ref uh);
					if (errorMessage != null)
						{
						// Redundant but ensure message includes command name
						errorMessage = node.name + ": " + errorMessage;
						SetRegistryForError(node.name);
						return -1;
						}
					PurgePrincipal(acl, uh);
					}
				continue;
				}
			// Modes "+"=Grant, "-"=Revoke, "="=Clear and Grant
			string mode = parsedItem[0].Substring(0, 1);
			string grant = parsedItem[0].Substring(1).ToLower();
			if (grant == "readprops" || grant == "readcontent" || grant == "readhistory" || grant == "writeprops" ||
					grant == "writecontent" || grant == "manage")
				{
				// A 6-level clause is refused when PermissionMode, read from the current ACL, is
				// 3-level, and the reverse below. Nothing is written when any clause is refused.
				if (this.DocuXML.PermissionMode != ObrefenHttpXML.PermissionEnum.Six)
					{
					errorMessage = node.name + ": Cannot apply 6-level ACL to the server because it is using 3-level ACLs: " + node.args[i].ToString();
					SetRegistryForError(node.name);
					return -1;
					}

				// Convert from friendly term to what the server wants
				if (grant == "readprops")
					{
					grant = "readobject";
					}
				if (grant == "readcontent")
					{
					grant = "readlinked";
					}
				if (grant == "writeprops")
					{
					grant = "writeobject";
					}
				if (grant == "writecontent")
					{
					grant = "writelinked";
					}
				}
			else if (grant == "reader" || grant == "writer" || grant == "searcher" || grant == "manager")
				{
				if (this.DocuXML.PermissionMode != ObrefenHttpXML.PermissionEnum.Three)
					{
					errorMessage = node.name + ": Cannot apply 3-level ACL to the server because it is using 6-level ACLs: " + node.args[i].ToString();
					SetRegistryForError(node.name);
					return -1;
					}

				// Convert from friendly term to what the server wants
				grant += "s";
				}

			if (mode == "+")
				{
				foreach (string uh in users)
					{
					string u = uh;
					errorMessage = CorrectHandle(ref u);
					if (errorMessage != null)
						{
						// Redundant but ensure message includes command name
						errorMessage = node.name + ": " + errorMessage;
						SetRegistryForError(node.name);
						return -1;
						}
					AddGrant(acl, u, grant);
					}
				}
			else if (mode == "-")
				{
				foreach (string uh in users)
					{
					string u = uh;
					errorMessage = CorrectHandle(ref u);
					if (errorMessage != null)
						{
						// Redundant but ensure message includes command name
						errorMessage = node.name + ": " + errorMessage;
						SetRegistryForError(node.name);
						return -1;
						}
					RevokeGrant(acl, u, grant);
					}
				}
			else if (mode == "=")
				{
				// "=" first removes this grant from every principal, then grants it to the listed
				// users only.
				ClearAllGrant(acl, grant);
				foreach (string uh in users)
					{
					string u = uh;
					errorMessage = CorrectHandle(ref u);
					if (errorMessage != null)
						{
						// Redundant but ensure message includes command name
						errorMessage = node.name + ": " + errorMessage;
						SetRegistryForError(node.name);
						return -1;
						}
					AddGrant(acl, u, grant);
					}
				}
			else
				{
				errorMessage = node.name + ": Unrecognized action: " + node.args[i].ToString();
				SetRegistryForError(node.name);
				return -1;
				}
			}
		}

	// Write the new ACL
	if (String.IsNullOrEmpty(this.DocuXML.DoPropPatch(targetHandle, acl.OuterXml, out errorMessage)))
		{
		// errorMessage here is DoPropPatch's own, without the command name.
		SetRegistryForError(node.name);
		return -1;
		}

	// DSHandle receives the numeric id and DSObject the canonicalised handle string.
	SetVariable("DSHandle", targetId);
	SetVariable("DSObject", targetHandle);
	if (!node.quiet)
		{
		WriteTimestamp();
		WriteLine("ACL updated");
		Write("Result handle: ");
		WriteLine(targetHandle);
		}

	SetRegistryClear(node.name);
	errorMessage = null;			// valid
	return 0;
	}


// Update the acl document to remove all current grants of a given type (have to iterate looking for the grant node, because you can't have
// "./acl/*/grant/grant". We don't need to delete the rest of the grant node because it gets written to the server as is; the server
// simply ignores aspects it does not understand.
// Arguments: the DOM fragment containing the current state of acl DAV property of a node.
// The readobject/writeobject/etc grant type being updated
// Return: No return type; method can use the information by reference from the acl variable and updates that variable as needed.
private void ClearAllGrant(XmlDocumentFragment acl, string grant)
	{
	// Gleaned from experimentation: given a value of "grant", its very unusual (impossible?) for a given principal to have 2 of this type
	// of grant (since at least one principal was observed to have #readobject/#writeobject/#readlinked/#writelinked).
	foreach (XmlNode aceNode in acl.SelectNodes("./acl/*"))
		{
		XmlNode grantNode = aceNode.SelectSingleNode("./grant");
		// Only the first child with this name is removed from each ACE; the ACE and its possibly
		// empty grant stay in the fragment.
		XmlNode oldGrantNode = grantNode.SelectSingleNode("./" + grant);
		if (oldGrantNode != null)
			{
			grantNode.RemoveChild(oldGrantNode);
			}
		}
	}
	}
}
