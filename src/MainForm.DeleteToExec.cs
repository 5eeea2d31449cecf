/*
 * Implements the parse and evaluate halves of several script commands: deleting matched objects,
 * deleting one object by handle, listing a collection, removing an object from the current
 * collection only, echoing text, editing a document, toggling the error dialog, and parsing an
 * external-command line. Each ParseX method reads the rest of the command line from the shared
 * lexer. It records flags and arguments on a new CommandNode bound to its EvalX method, and
 * returns null with errorMessage set on a syntax error or a help request. Each EvalX method later
 * runs that node: it checks isRunning and, for server commands, that DocuXML exists, then queries
 * the server through DocuXML.DoPropFind and ParsePropfind and acts on the result. It publishes
 * results through SetVariable and the DS result fields, and marks the command's outcome with
 * SetRegistryClear or SetRegistryForError. Evaluators return 0 on success and -1 on failure.
 */
using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DorsaZo {
  public partial class MainForm : Form {

    // ParseX functions

    private int EvalDelete (CommandNode node, out string errorMessage)
    {
      // Deletes every object matched by the single argument, which is tried first as a handle and
      // otherwise as a title pattern. An abort returns before any server call and, unlike the
      // login check below, leaves the registry entry untouched.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      if (DocuXML == null) {
        errorMessage = "Not logged in";
        SetRegistryForError(node.name);
        return -1;
      }

      // Linked nodes are rejected outright; only the else branch does any work.
      if (node.linked) {

        errorMessage = node.name + ": linked items are not supported";
        return -1;
      
      } else {

        // The argument is expanded through Substitute each time the node runs, so a variable can
        // supply either a handle or a title pattern.
        string  name = Substitute(node.args[0]).ToString();
        int i;

        // Only the properties needed to identify and title each object are requested; the comparer
        // makes the property names case-insensitive.
        HashSet<string>  properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        properties.Add("handle");
        properties.Add("displayname");
        properties.Add("document");
        properties.Add("getcontentlength");

        string  objHandle = name;
        // CorrectHandle returns null when the text is accepted as a handle, and it can rewrite
        // objHandle through the ref. Any other return sends the search to title matching in the
        // current collection.
        errorMessage = CorrectHandle(ref objHandle);

        XmlDocument   xmldoc;

        if (errorMessage == null) {

          string   ignoredError;
          // Depth 0 asks for the object itself. Its error text is discarded because a failure here
          // just falls back to a title search, so an argument that passes CorrectHandle but names
          // no reachable object is still tried as a title.
          xmldoc = DocuXML.DoPropFind(objHandle,
                                     properties,
                                     "0",
                                     out ignoredError);
          if (xmldoc == null) {
            // Clearing objHandle is what later switches the filtering loop below to title
            // matching.
            objHandle = null;
            // Depth 1 returns the current collection plus its direct members; the collection's own
            // entry is filtered out below.
            xmldoc = DocuXML.DoPropFind(DocuXML.CurrentCollection,
                                        properties,
                                        "1",
                                        out errorMessage);
            if (xmldoc == null) {
              errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
              return -1;
            }
          }
        
        } else {

          // Same fallback as above, reached when the argument is not accepted as a handle at all.
          objHandle = null;
          xmldoc = DocuXML.DoPropFind(DocuXML.CurrentCollection,
                                      properties,
                                      "1",
                                      out errorMessage);
          if (xmldoc == null) {
            errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
            return -1;
          }
        }

        List<DSObj> dSObjs,
                    items = new List<DSObj>();
        // If parsing fails, dSObjs is null, items stays empty, and the not-found message below
        // replaces ParsePropfind's message.
        dSObjs = DocuXML.ParsePropfind(xmldoc, out errorMessage);
        if (dSObjs != null) {
          if (objHandle != null) {
            // Handle path: the first entry that is not the current collection is taken and the
            // loop stops, so this path yields at most one item.
            foreach (DSObj dsobj in dSObjs) {
              if (string.IsNullOrEmpty(DocuXML.CurrentCollection) || ! (DocuXML.CurrentCollection == dsobj.Handle)) {
                items.Add(dsobj);
                break;
              }
            }
          } else {
            foreach (DSObj dsobj in dSObjs) {
              if (string.IsNullOrEmpty(DocuXML.CurrentCollection) || ! (DocuXML.CurrentCollection == dsobj.Handle)) {
                // -regex selects RegexMatch; otherwise WinMatch compares the title against the
                // pattern. Every matching member is queued, so one pattern can delete many
                // objects.
                if (node.regex ? RegexMatch(name, dsobj.Title) : WinMatch(name, dsobj.Title)) {
                  items.Add(dsobj);
                }
              }
            }
          }
        }

        if (items.Count == 0) {

          errorMessage = node.name + ": Document not found with title \"" + name + "\"";
          SetRegistryForError(node.name);
          return -1;
        }

        // i counts successful deletions, and handles collects the handles DoDelete returns, in
        // deletion order.
        i = 0;
	ArrayList handles = new ArrayList();

        using ConfirmationDialog  cdlg = new ConfirmationDialog();
        cdlg.ConfirmLabel = "Delete";

        foreach (DSObj dsobj in items) {

          if (! node.quiet) {
            WriteTimestamp();
            Write("Deleting item: ");
            Write(dsobj.Title);
            Write(" (");
            Write(dsobj.Handle);
            WriteLine(")");
          }

          if (PromptEnabled) {

            // The alert names the object by the part of its handle before the first '-'; a handle
            // with no '-' is used whole.
            cdlg.Alert = "Delete this " + dsobj.Handle.Split('-')[0];
            cdlg.Detail = dsobj.Title;
            cdlg.ObjectHandle = dsobj.Handle;

            DialogResult result = cdlg.ShowDialog();
            // No skips just this item. Cancel stops the loop, leaving later items in place while
            // items already deleted still count toward the result. Any other result goes on to
            // delete.
            if (result == DialogResult.No) {
              if (! node.quiet) {
                WriteTimestamp();
                WriteLine("Operation Skipped. Item not deleted.");
              }

              continue;

            } else if (result == DialogResult.Cancel) {
              if (! node.quiet) {
                WriteTimestamp();
                WriteLine("Operation Aborted.");
              }

              break;
            }
          }

          // An empty or null returned handle means the delete failed. The method returns at once
          // with DoDelete's message, so items deleted earlier in the loop stay deleted but
          // DSResultCount and the variables keep their previous values.
          string tempHandle = DocuXML.DoDelete(dsobj.Handle, null, out errorMessage);
          if (string.IsNullOrEmpty(tempHandle)) {
            SetRegistryForError(node.name);
            return -1;
          }

          i++;
	  handles.Add(tempHandle);
        }

        // Results are published even when every item was skipped or the dialog was cancelled
        // first; then DSResultHandle is null and both variables are cleared.
        DSResultCount = i;
        if (i > 0) {
          DSResultHandle = (string[]) handles.ToArray(typeof(string));
          // CorrectHandle is called here for its handle index, which becomes DSHandle, and the
          // first deleted handle becomes DSObject. Passing the array element by ref lets
          // CorrectHandle rewrite it in place.
          this.CorrectHandle(ref DSResultHandle[0], out int handleIndex);
          SetVariable("DSHandle", handleIndex);
          SetVariable("DSObject", DSResultHandle[0]);
        } else {
          DSResultHandle = null;
          SetVariable("DSHandle", -1);
          SetVariable("DSObject", string.Empty);
        }
        if (!node.quiet) {
          Write(i.ToString());
          WriteLine(" objects deleted.");
        }
        SetRegistryClear(node.name);
        errorMessage = null;
      }

      return 0;
    }

    private CommandNode ParseDeleteGroup (out string errorMessage)
    {
      // Parses options and exactly one required argument. A word starting with '#' begins a
      // comment: RestOfLine consumes the remainder so it is not read as the next command.
      CommandNode  node = new CommandNode(TokenType._DeleteGroup, EvalDeleteGroup, lex.TokenContents, lex.LineNumber);

      string  arg = lex.NextWordOnLine();
      while (! string.IsNullOrEmpty(arg)) {
        if (arg.StartsWith("#")) {
          lex.RestOfLine();
          arg = null;
          break;
        } else if (string.Equals("-quiet", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-q", arg, StringComparison.OrdinalIgnoreCase)) {
          node.quiet = true;
        } else if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, "-?")) {
          // A help flag opens the manual section named after the command and aborts parsing by
          // returning null with a message.
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        } else if (arg.StartsWith("-")) {
          errorMessage = "Syntax error: " + node.name + ": do not understand option: " + arg;
          return null;
        } else if (node.args.Count == 0) {
          node.args.Add(arg);
        } else {
          errorMessage = "Syntax error: " + node.name + ": excess arguments";
          return null;
        }

        arg = lex.NextWordOnLine();
      }

      if (node.args.Count == 0) {
        errorMessage = "Syntax error: " + node.name + ": missing user handle";
        return null;
      }

      errorMessage = null;
      return node;
    }

    private int EvalDeleteGroup (CommandNode node, out string errorMessage)
    {
      // Deletes the single object named by the handle, with no title matching and no confirmation
      // prompt. The argument must pass CorrectHandle, which also yields the index published as
      // DSHandle.
      if (! isRunning) {
        errorMessage = "Group abort";
        return -1;
      }

      // Unlike the other evaluators here, the not-logged-in case returns without calling
      // SetRegistryForError.
      if (DocuXML == null) {
        errorMessage = "Not logged in";
        return -1;
      }

      string  objHandle = Substitute(node.args[0]).ToString(),
              handle;
      int handleIndex;

      handle = objHandle;
      errorMessage = CorrectHandle(ref handle, out handleIndex);
      if (errorMessage != null) {
        errorMessage = node.name + ": " + errorMessage;
        SetRegistryForError(node.name);
        return -1;
      }

      if (! node.quiet) {
        WriteTimestamp();
        Write("Deleting item: ");
        WriteLine(handle);
      }

      // As in EvalDelete, an empty or null returned handle is the failure signal.
      string tempHandle = DocuXML.DoDelete(handle, null, out errorMessage);
      if (string.IsNullOrEmpty(tempHandle)) {
        errorMessage = node.name + ": " + errorMessage;
        SetRegistryForError(node.name);
        return -1;
      }

      // The corrected input handle, not the handle DoDelete returned, is what gets published and
      // printed.
      SetVariable("DSHandle", handleIndex);
      SetVariable("DSObject", handle);
      if (! node.quiet) {
        Write("Result handle: ");
        WriteLine(handle);
      }
      errorMessage = null;

      return 0;
    }

    private CommandNode ParseDir (out string errorMessage)
    {
      // Accepts -long, -quiet and -regex plus at most one optional argument; with no argument
      // EvalDir lists the whole current collection.
      CommandNode  node = new CommandNode(TokenType._Dir, EvalDir, lex.TokenContents, lex.LineNumber);

      string  arg = lex.NextWordOnLine();
      while (! string.IsNullOrEmpty(arg)) {
        if (arg.StartsWith("#")) {
          lex.RestOfLine();
          arg = null;
          break;
        } else if (string.Equals("-long", arg, StringComparison.OrdinalIgnoreCase)) {
          node.longFormat = true;
        } else if (string.Equals("-quiet", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-q", arg, StringComparison.OrdinalIgnoreCase)) {
          node.quiet = true;
        } else if (string.Equals("-regex", arg, StringComparison.OrdinalIgnoreCase)) {
          node.regex = true;
        } else if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, "-?")) {
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        } else if (arg.StartsWith("-")) {
          errorMessage = "Syntax error: " + node.name + ": do not understand option: " + arg;
          return null;
        } else if (node.args.Count < 1) {
          node.args.Add(arg);
        } else {
          errorMessage = "Syntax error: " + node.name + ": excess arguments";
          return null;
        }

        arg = lex.NextWordOnLine();
      }

      errorMessage = null;
      return node;
    }

    private int EvalDir (CommandNode node, out string errorMessage)
    {
      // Lists one collection, optionally filtered by title, and records the listed handles in
      // DSItemCount and DSItemHandle.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      if (DocuXML == null) {
        errorMessage = "Not logged in";
        SetRegistryForError(node.name);
        return -1;
      }

      string name = (node.args.Count > 0) ? Substitute(node.args[0]).ToString() : null;

      // If the argument passes CorrectHandle, that handle is listed and name is cleared so nothing
      // is filtered. Otherwise the current collection is listed and the argument, if any, becomes
      // a title pattern, so 'dir report*' lists the current collection's members whose titles
      // match that pattern.
      string collHandle = name;
      if (collHandle != null && string.IsNullOrEmpty(CorrectHandle(ref collHandle))) {
        name = null;
      } else {
        collHandle = DocuXML.CurrentCollection;
      }

      // -long asks the server for the extra properties the long listing prints; the short set
      // holds everything the short format uses.
      var propertySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if (node.longFormat) {
        propertySet.Add("handle");
        propertySet.Add("displayname");
        propertySet.Add("getlastmodified");
        propertySet.Add("document");
        propertySet.Add("getcontentlength");
        propertySet.Add("url");
        propertySet.Add("creationdate");
        propertySet.Add("summary");
        propertySet.Add("entityowner");
        propertySet.Add("getcontenttype");
        propertySet.Add("lockdiscovery");
        propertySet.Add("keywords");
        propertySet.Add("expiration_date");
        propertySet.Add("modified_by");
        propertySet.Add("author");
        propertySet.Add("memberlength");
      } else {
        propertySet.Add("handle");
        propertySet.Add("displayname");
        propertySet.Add("getlastmodified");
        propertySet.Add("document");
        propertySet.Add("getcontentlength");
        propertySet.Add("url");
      }

      XmlDocument   xmldoc = null; // must be initialized for Catch
      errorMessage = null;

      // Any exception is treated the same as a null result, which the next check reports as an
      // error with the exception's message.
      try {
        xmldoc = DocuXML.DoPropFind(collHandle,
                                    propertySet,
                                    "1",
                                    out errorMessage);
      } catch (Exception e) {
        errorMessage = e.Message;
      }

      // On failure the message is printed here as well as returned to the caller.
      if (xmldoc == null) {
        SetRegistryForError(node.name);
        WriteLine(errorMessage);
        return -1;
      }
      List<DSObj>  objs = DocuXML.ParsePropfind(xmldoc, out errorMessage);
      int n = 0;
      ArrayList handles = new ArrayList();
      if (objs != null) {
        // The order comes from DSObj's own comparison.
        objs.Sort();
        if (! node.quiet) {
          // The header comes from the collection's own entry in the depth-1 result; with no
          // collection handle the listing is labelled Home.
          if (! string.IsNullOrEmpty(collHandle)) {
            foreach (DSObj d in objs) {
              if (d.Handle == collHandle) {
                Write("Directory of ");
                Write(d.Title);
                Write(" (");
                Write(d.Handle);
                WriteLine(")");
              }
            }
          } else {
            WriteLine("Directory of Home");
          }
        }
        foreach (DSObj d in objs) {
          // The collection's own entry is skipped, so only its members are counted and listed.
          if (d.Handle == collHandle) continue;
          // With a pattern, only matching titles are counted and printed; the else branch below
          // prints the same output for every member.
          if (name != null) {
            if (node.regex ? RegexMatch(name, d.Title) : WinMatch(name, d.Title)) {
              n++;
              handles.Add(d.Handle);
              if (! node.quiet) {
                if (node.longFormat) {
                  Write(d.Handle);
                  bool displayed = false;
                  Write(" (");
                  if (d.properties.ContainsKey("document") && d.properties.ContainsKey("getcontentlength")) {
                    // long.Parse throws if the length is not a plain integer.
                    long bytes = long.Parse(d.properties["getcontentlength"]);
                    Write(FormatSize(bytes));
                    displayed = true;
                  } else if (d.properties.ContainsKey("memberlength")) {
                    long length = long.Parse(d.properties["memberlength"]);
                    if (length == 1) {
                      Write("1 Item");
                    } else {
                      Write(length.ToString());
                      Write(" Items");
                    }
                    displayed = true;
                  }
                  if (d.properties.ContainsKey("creationdate")) {
                    // displayed tracks whether anything is already inside the parentheses, so the
                    // comma separator appears only between parts.
                    if (displayed)
                      Write(", ");
                    displayed = true;

                    // creationdate must be an ISO 8601 UTC stamp with a literal 'T' and a trailing
                    // 'Z'; ParseExact throws on any other shape.
                    var creationDate = DateTime.ParseExact(d.properties["creationdate"],
                                                           "yyyy-MM-dd'T'HH:mm:ss'Z'",
                                                           new System.Globalization.CultureInfo("en-US"));
                    // ParseExact leaves the kind unspecified because the 'Z' is a quoted literal,
                    // so the kind is set to UTC before ToLocalTime converts it.
                    creationDate = DateTime.SpecifyKind(creationDate, DateTimeKind.Utc);

                    Write("created ");
                    Write(creationDate.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"));
                  }
                  if (d.properties.ContainsKey("getlastmodified")) {
                    if (displayed)
                      Write(", ");

                    // getlastmodified uses the HTTP date form with English day and month names and
                    // a GMT suffix, hence the fixed en-US culture.
                    var modifiedDate = DateTime.ParseExact(d.properties["getlastmodified"],
                                                           "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                                           new System.Globalization.CultureInfo("en-US"));
                    modifiedDate = DateTime.SpecifyKind(modifiedDate, DateTimeKind.Utc);

                    Write("modified ");
                    Write(modifiedDate.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"));
                  }
                  WriteLine(")");
                  Write(" Title: ");
                  WriteLine(d.Title);
                  if (d.properties.ContainsKey("summary")) {
                    Write(" Summary: ");
                    WriteLine(d.properties["summary"]);
                  }
                  if (d.properties.ContainsKey("entityowner")) {
                    Write(" Owner: ");
                    WriteLine(d.properties["entityowner"]);
                  }
                  if (d.properties.ContainsKey("document")) {
                    Write(" Filename: ");
                    WriteLine(d.properties["document"]);
                  }
                  if (d.properties.ContainsKey("lockdiscovery")) {
                    // Lock state is shown as Yes whenever the lockdiscovery value is non-empty.
                    if (string.IsNullOrEmpty(d.properties["lockdiscovery"])) {
                      WriteLine(" Locked: No");
                    } else {
                      WriteLine(" Locked: Yes");
                    }
                  }
                  if (d.properties.ContainsKey("getcontenttype")) {
                    Write(" MIME type: ");
                    WriteLine(d.properties["getcontenttype"]);
                  }
                } else {
                  // Short format prints "handle: title", plus the filename and formatted size when
                  // both are present.
                  Write(d.Handle + ": " + d.Title);
                  if (d.properties.ContainsKey ("document") && d.properties.ContainsKey ("getcontentlength")) {
                    Write(" (" + d.properties["document"] + " ");
                    long bytes = long.Parse(d.properties["getcontentlength"]);
                    Write (FormatSize(bytes) + ")");
                  }
                  WriteLine("");
                }
              }
            }
          } else {
            // Without a pattern, every member except the collection itself is counted and printed.
            n++;
            handles.Add(d.Handle);
            if (! node.quiet) {
              if (node.longFormat) {
                Write(d.Handle);
                bool displayed = false;
                Write(" (");
                if (d.properties.ContainsKey("document") && d.properties.ContainsKey("getcontentlength")) {
                  long bytes = long.Parse (d.properties["getcontentlength"]);
                  Write(FormatSize(bytes));
                  displayed = true;
                } else if (d.properties.ContainsKey("memberlength")) {
                  long length = long.Parse(d.properties["memberlength"]);
                  if (length == 1) {
                    Write("1 Item");
                  } else {
                    Write(length.ToString());
                    Write(" Items");
                  }
                  displayed = true;
                }
                if (d.properties.ContainsKey("creationdate")) {
                  if (displayed)
                    Write(", ");
                  displayed = true;

                  var creationDate = DateTime.ParseExact(d.properties["creationdate"],
                                                         "yyyy-MM-dd'T'HH:mm:ss'Z'",
                                                         new System.Globalization.CultureInfo("en-US"));
                  creationDate = DateTime.SpecifyKind(creationDate, DateTimeKind.Utc);

                  Write("created ");
                  Write(creationDate.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"));
                }
                if (d.properties.ContainsKey("getlastmodified")) {
                  if (displayed)
                    Write(", ");

                  var modifiedDate = DateTime.ParseExact(d.properties["getlastmodified"],
                                                         "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                                                         new System.Globalization.CultureInfo("en-US"));
                  modifiedDate = DateTime.SpecifyKind(modifiedDate, DateTimeKind.Utc);

                  Write("modified ");
                  Write(modifiedDate.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss"));
                }
                WriteLine(")");
                Write(" Title: ");
                WriteLine(d.Title);
                if (d.properties.ContainsKey("summary")) {
                  Write(" Summary: ");
                  WriteLine(d.properties["summary"]);
                }
                if (d.properties.ContainsKey("entityowner")) {
                  Write(" Owner: ");
                  WriteLine(d.properties["entityowner"]);
                }
                if (d.properties.ContainsKey("document")) {
                  Write(" Filename: ");
                  WriteLine(d.properties["document"]);
                }
                if (d.properties.ContainsKey("lockdiscovery")) {
                  if (string.IsNullOrEmpty(d.properties["lockdiscovery"])) {
                    WriteLine(" Locked: No");
                  } else {
                    WriteLine(" Locked: Yes");
                  }
                }
                if (d.properties.ContainsKey("getcontenttype")) {
                  Write(" MIME type: ");
                  WriteLine(d.properties["getcontenttype"]);
                }
              } else {
                Write(d.Handle + ": " + d.Title);
                if (d.properties.ContainsKey ("document") && d.properties.ContainsKey ("getcontentlength")) {
                  Write(" (" + d.properties["document"] + " ");
                  long bytes = long.Parse (d.properties["getcontentlength"]);
                  Write (FormatSize(bytes) + ")");
                }
                WriteLine("");
              }
            }
          }
        }
        // DSHandle and DSObject are set from the current collection, not from the listed
        // collection or any listed item.
        if (!string.IsNullOrEmpty(DocuXML.CurrentCollection)) {
          // The field is passed by ref, so CorrectHandle can rewrite DocuXML.CurrentCollection
          // itself.
          this.CorrectHandle(ref DocuXML.CurrentCollection, out int handleIndex);
          SetVariable("DSHandle", handleIndex);
          SetVariable("DSObject", DocuXML.CurrentCollection);
        } else {
          SetVariable("DSHandle", -1);
          SetVariable("DSObject", string.Empty);
        }
      } else {
        // A response that fails to parse is reported the same way as a failed request.
        SetRegistryForError(node.name);
        WriteLine(errorMessage);
        return -1;
      }
      // These fields are set only on success; DSItemHandle is an empty array when nothing matched.
      DSItemCount = n;
      DSItemHandle = (string[]) handles.ToArray(typeof(string));
      SetRegistryClear(node.name);
      errorMessage = null;
      
      return 0;
    }

    public static string FormatSize (long bytes)
    {
      // Divides by 1024 while the rounded quotient is at least 1, then prints the value with no
      // decimals and the suffix at index counter, so suffixes needs an entry for every count
      // reachable. For 1536, Math.Round(1.5) is 2, so number becomes 1.5 and counter 1; the next
      // quotient rounds to 0 and the loop ends. Math.Round rounds a half to even, so 512 stays at
      // counter 0 while 513 moves up to counter 1.
      int counter = 0;

      // decimal keeps the fractional part of each division instead of truncating as long division
      // would.
      decimal number = bytes;

      while (Math.Round(number / 1024) >= 1) {
        number = number / 1024;
        counter++;
      }

      return string.Format("{0:n0}{1}", number, suffixes[counter]);
    }

    private CommandNode ParseDisown (out string errorMessage)
    {
      // Same option handling as the other parsers, with -regex for title patterns and one required
      // handle or title.
      CommandNode  node = new CommandNode(TokenType._Disown, EvalDisown, lex.TokenContents, lex.LineNumber);

      string  arg = lex.NextWordOnLine();
      while (! string.IsNullOrEmpty(arg)) {
        if (arg.StartsWith("#")) {
          lex.RestOfLine();
          arg = null;
          break;
        } else if (string.Equals("-quiet", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-q", arg, StringComparison.OrdinalIgnoreCase)) {
          node.quiet = true;
        } else if (string.Equals("-regex", arg, StringComparison.OrdinalIgnoreCase)) {
          node.regex = true;
        } else if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, "-?")) {
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        } else if (arg.StartsWith("-")) {
          errorMessage = "Syntax error: " + node.name + ": do not understand option: " + arg;
          return null;
        } else if (node.args.Count == 0) {
          node.args.Add(arg);
        } else {
          errorMessage = "Syntax error: " + node.name + ": excess arguments";
          return null;
        }

        arg = lex.NextWordOnLine();
      }

      if (node.args.Count == 0) {
        errorMessage = "Syntax error: " + node.name + ": missing handle value";
        return null;
      }

      errorMessage = null;
      return node;
    }

    private int EvalDisown (CommandNode node, out string errorMessage)
    {
      // Removes each matched object from the current collection only, refusing any object that
      // would be left without a parent. Matching works as in EvalDelete: the argument is tried as
      // a handle first, otherwise as a title pattern in the current collection.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      if (DocuXML == null) {
        errorMessage = "Not logged in";
        SetRegistryForError(node.name);
        return -1;
      }

      HashSet<string>  properties = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
      properties.Add("handle");
      properties.Add("displayname");
      properties.Add("document");
      properties.Add("getcontentlength");

      XmlDocument   xmldoc;

      string  name = Substitute(node.args[0]).ToString();

      string  objHandle = name;
      errorMessage = CorrectHandle(ref objHandle);

      if (errorMessage == null) {

        string   ignoredError;
        xmldoc = DocuXML.DoPropFind(objHandle,
                                    properties,
                                    "0",
                                    out ignoredError);
        if (xmldoc == null) {
          objHandle = null;
          xmldoc = DocuXML.DoPropFind(DocuXML.CurrentCollection,
                                      properties,
                                      "1",
                                      out errorMessage);
          if (xmldoc == null) {
            SetRegistryForError(node.name);
            errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
            return -1;
          }
        }
      
      } else {

        objHandle = null;
        xmldoc = DocuXML.DoPropFind(DocuXML.CurrentCollection,
                                    properties,
                                    "1",
                                    out errorMessage);
        if (xmldoc == null) {
          SetRegistryForError(node.name);
          errorMessage = node.name + ": While retrieving current collection contents: " + errorMessage;
          return -1;
        }
      }

      List<DSObj>  dSObjs,
                   items = new List<DSObj>();
      dSObjs = DocuXML.ParsePropfind(xmldoc, out errorMessage);
      if (dSObjs != null) {
        if (objHandle != null) {
          foreach (DSObj dsobj in dSObjs) {
            if (string.IsNullOrEmpty(DocuXML.CurrentCollection) || ! (DocuXML.CurrentCollection == dsobj.Handle)) {
              items.Add(dsobj);
              break;
            }
          }
        } else {
          foreach (DSObj dsobj in dSObjs) {
            if (string.IsNullOrEmpty(DocuXML.CurrentCollection) || ! (DocuXML.CurrentCollection == dsobj.Handle)) {
              if (node.regex ? RegexMatch(name, dsobj.Title) : WinMatch(name, dsobj.Title)) {
                items.Add(dsobj);
              }
            }
          }
        }
      }

      if (items.Count == 0) {

        errorMessage = node.name + ": Document not found with title \"" + name + "\"";
        SetRegistryForError(node.name);
        return -1;
      }

      int        i = 0;
      ArrayList  handles = new ArrayList();

      // The property set is reused for the per-item query, now asking only for the handle and the
      // list of parents.
      properties.Clear();
      properties.Add("handle");
      properties.Add("parents");

      // errorCount collects per-item problems; the loop goes on to the remaining items, and the
      // command fails at the end if any occurred.
      int        errorCount = 0;

      foreach (DSObj dsobj in items) {

        if (! node.quiet) {
          WriteTimestamp();
          Write("Querying item properties: ");
          WriteLine(dsobj.Handle);
        }

        // A failed query ends the whole command at once, unlike the per-item checks below.
        xmldoc = DocuXML.DoPropFind(dsobj.Handle,
                                    properties,
                                    "0",
                                    out errorMessage);
        if (xmldoc == null) {
          errorMessage = node.name + ": " + errorMessage;
          SetRegistryForError(node.name);
          return -1;
        }

        // Only the property block whose status is 200 OK is read; without it the parents are
        // unknown and the item is skipped.
        XmlNode okNode = xmldoc.SelectSingleNode("//propstat[status='HTTP/1.1 200 OK']");
        if (okNode == null) {
          Write("The operation was canceled. Cannot determine current locations for target object: ");
          WriteLine(dsobj.Handle);
          errorCount++;
          continue;
        }

        var nodes = okNode.SelectNodes("./prop/parents/dsref");
        // Fewer than two parent references means the object has at most one parent, so removing it
        // from this collection could leave it with none. With two or more parents it is still
        // reachable elsewhere afterwards.
        if (nodes == null || nodes.Count < 2) {
          Write("The operation was canceled. It would cause the target object to become orphan: ");
          WriteLine(dsobj.Handle);
          errorCount++;
          continue;
        }

        if (! node.quiet) {
          WriteTimestamp();
          Write("Deleting item: ");
          WriteLine(dsobj.Handle);
        }

        // Where EvalDelete passes null, this passes the current collection as DoDelete's second
        // argument.
        string tempHandle = DocuXML.DoDelete(dsobj.Handle, DocuXML.CurrentCollection, out errorMessage);
        if (string.IsNullOrEmpty(tempHandle)) {
          errorMessage = node.name + ": " + errorMessage;
          WriteLine(errorMessage);
          errorCount++;
        } else if (!node.quiet) {
          Write("Result handle: ");
          WriteLine(dsobj.Handle);
        }

        i++;
        handles.Add(tempHandle);
      }

      // Any skipped or failed item makes the command fail without publishing DSResultCount or the
      // variables, even though other items may already have been removed.
      if (errorCount > 0) {
        SetRegistryForError(node.name);
        return -1;
      }

      DSResultCount = i;
      if (i > 0) {
        DSResultHandle = (string[]) handles.ToArray(typeof(string));
        this.CorrectHandle (ref DSResultHandle[0], out int handleIndex);
        SetVariable("DSHandle", handleIndex);
        SetVariable("DSObject", DSResultHandle[0]);
      } else {
        DSResultHandle = null;
        SetVariable("DSHandle", -1);
        SetVariable("DSObject", string.Empty);
      }
      if (!node.quiet) {
        Write(i.ToString());
        WriteLine(" objects deleted.");
      }
      SetRegistryClear(node.name);
      errorMessage = null;

      return 0;
    }

    private CommandNode ParseEcho (out string errorMessage)
    {
      // Takes the whole rest of the line as a single argument instead of splitting it into words.
      CommandNode  node = new CommandNode(TokenType._Echo, EvalEcho, lex.TokenContents, lex.LineNumber);

      string  arg = lex.RestOfLine().Trim();

      if (! string.IsNullOrEmpty(arg)) {
        // Only the last '#' is considered. Quotes before it are counted, ignoring a quote of one
        // kind inside an open quote of the other; if both counts are even the '#' is outside
        // quotes and it and the rest are dropped. So hi # note becomes hi, while "a # b" keeps its
        // '#' because one double quote precedes it.
        int  pos = arg.LastIndexOf('#');
        if (pos > -1) {
          int  singleQuotes = 0,
               doubleQuotes = 0;
          for (int i = 0; i < pos; i++) {
            char  ch = arg[i];
            if (ch == '\'') {
              if (doubleQuotes % 2 == 0) {
                singleQuotes++;
              }
            } else if (ch == '\"') {
              if (singleQuotes % 2 == 0) {
                doubleQuotes++;
              }
            }
          }
          if (doubleQuotes % 2 == 0 && singleQuotes % 2 == 0) {
            arg = arg.Substring (0, pos).Trim();
          }
        }
        // A help flag is recognised only when it is the entire trimmed argument.
        if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
            string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-?")) {
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        }
        // Dequote runs once at parse time; Substitute runs at each evaluation.
        node.args.Add(Dequote(arg));
      }


      errorMessage = null;
      return node;
    }

    private int EvalEcho (CommandNode node, out string errorMessage)
    {
      // With no argument, prints the echo state. A lone on or off after substitution sets
      // EchoEnabled and prints nothing. Anything else is printed followed by a newline, so a bare
      // echo reports the state rather than printing a blank line.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      errorMessage = null;

      if (node.args.Count == 0) {
        WriteLine("Echo " + (EchoEnabled ? "on" : "off"));
      } else if (node.args.Count == 1) {
        string  mode = Substitute (node.args[0]).ToString();
        if (mode.Equals("on", StringComparison.OrdinalIgnoreCase)) {
          EchoEnabled = true;
          return 0;
        } else if (mode.Equals("off", StringComparison.OrdinalIgnoreCase)) {
          EchoEnabled = false;
          return 0;
        }
        // flow through intentional below
      }

      // flow through from above intentional
      for (int i = 0; i < node.args.Count; i++) {
        if (i > 0) {
          Write (" ");
        }
        Write (Substitute (node.args[i]).ToString());
      }

      WriteLine();

      errorMessage = null;
      return 0;
    }

    private CommandNode ParseEdit (out string errorMessage)
    {
      // Accepts -lock and -quiet, a required handle and an optional destination; a third plain
      // word is a syntax error.
      CommandNode  node = new CommandNode(TokenType._Edit, EvalEdit, lex.TokenContents, lex.LineNumber);

      string  arg = lex.NextWordOnLine();
      while (! string.IsNullOrEmpty(arg)) {
        if (arg.StartsWith("#")) {
          lex.RestOfLine();
          arg = null;
          break;
        } else if (string.Equals("-lock", arg, StringComparison.OrdinalIgnoreCase)) {
          node.locked = true;
        } else if (string.Equals("-quiet", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-q", arg, StringComparison.OrdinalIgnoreCase)) {
          node.quiet = true;
        } else if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, "-?")) {
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        } else if (arg.StartsWith("-")) {
          errorMessage = "Syntax error: " + node.name + ": do not understand option: " + arg;
          return null;
        } else if (node.args.Count < 2) {
          node.args.Add(arg);
        } else {
          errorMessage = "Syntax error: " + node.name + ": excess arguments";
          return null;
        }

        arg = lex.NextWordOnLine();
      }

      if (node.args.Count == 0) {
        errorMessage = "Syntax error: " + node.name + ": missing handle value";
        return null;
      }

      errorMessage = null;
      return node;
    }

    private int EvalEdit (CommandNode node, out string errorMessage)
    {
      // Downloads a document and opens it with the "edit" verb's application, either through
      // OpenDocument or to an explicit destination.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      if (DocuXML == null) {
        errorMessage = "Not logged in";
        SetRegistryForError(node.name);
        return -1;
      }

      string  handle = Substitute(node.args[0]).ToString();
      // The handle's class must be one that DocuXML.ClassDocument contains, so other object
      // classes are refused before any server call.
      errorMessage = CorrectHandle(ref handle, out string handleClass, out int handleIndex);
      if (errorMessage == null && ! DocuXML.ClassDocument.Contains(handleClass)) {
        errorMessage = "Don't know how to edit \"" + handle + "\"";
      }
      if (errorMessage != null) {
        errorMessage = node.name + ": " + errorMessage;
        SetRegistryForError(node.name);
        return -1;
      }

      HashSet<string>  properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "handle", "displayname", "document" };
      XmlDocument  xmldoc = DocuXML.DoPropFind(handle, properties, "0", out errorMessage);
      // A failed request and an empty result both give the not-found message, which appends
      // whatever text the last call left in errorMessage.
      List<DSObj>  docList = xmldoc == null ? null : DocuXML.ParsePropfind(xmldoc, out errorMessage);
      if (docList == null || docList.Count == 0) {
        errorMessage = node.name + ": Object not found for handle \"" + handle + "\": " + errorMessage;
        SetRegistryForError(node.name);
        return -1;
      }

      // -lock downloads through CheckOut (DoGet's locked). Without a destination the copy goes to
      // the per-handle temp folder, as Open does; either way it opens with the "edit" verb's
      // application, else the "open" one.
      int  result;
      if (node.args.Count < 2) {
        result = OpenDocument(node, handle, docList[0], out errorMessage, "edit");
      } else {
        // DecodeDest reads argument 1. When it returns no filename, the name comes from the
        // document property, or else the title, passed through CleanFilename.
        result = DecodeDest(node, 1, out string dir, out string filename, out errorMessage);
        if (result == 0) {
          DSObj  doc = docList[0];
          string  dest = Path.Combine(dir, filename ?? CleanFilename(doc.properties.ContainsKey("document") ? doc.properties["document"] : doc.Title));
          if (! node.quiet) {
            WriteTimestamp();
            Write("Downloading item: ");
            WriteLine(Path.GetFileName(dest));
          }
          // An empty result from DoGet counts as failure; otherwise the downloaded file is opened,
          // with its extension passed to OpenThisFile.
          result = string.IsNullOrEmpty(DocuXML.DoGet(handle, dest, node.locked, out errorMessage)) ? -1
                 : OpenThisFile(dest, Path.GetExtension(dest), out errorMessage, "edit");
        }
      }
      if (result != 0) {
        // Some of the messages from OpenDocument and DecodeDest already carry the command name.
        if (! (errorMessage ?? "").StartsWith(node.name + ": ")) {
          errorMessage = node.name + ": " + errorMessage;
        }
        SetRegistryForError(node.name);
        return -1;
      }

      // Success publishes the edited handle and its index from CorrectHandle.
      SetVariable("DSHandle", handleIndex);
      SetVariable("DSObject", handle);
      SetRegistryClear(node.name);
      errorMessage = null;
      return 0;
    }

    private CommandNode ParseErrordlg (out string errorMessage)
    {
      CommandNode  node = new CommandNode(TokenType._Errordlg, EvalErrordlg, lex.TokenContents, lex.LineNumber);

      // Reads at most one token from the line and strips its quotes.
      if (lex.NextOnLine()) {
        node.args.Add (Dequote (lex.TokenContents));
      }

      errorMessage = null;
      return node;
    }

    private int EvalErrordlg (CommandNode node, out string errorMessage)
    {
      // With no argument, prints the current setting; with one argument, sets ErrorDlgEnabled.
      if (! isRunning) {
        errorMessage = "User abort";
        return -1;
      }

      errorMessage = null;

      if (node.args.Count == 0) {
        WriteLine ("ErrorDlg " + (ErrorDlgEnabled ? "on" : "off"));
      } else if (node.args.Count == 1) {
        string  mode = Substitute (node.args[0]).ToString();
        // on, true, yes and 1 enable and off, false, no and 0 disable, all compared
        // case-insensitively; anything else leaves the setting unchanged and fails.
        if (mode.Equals ("on", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("true", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("yes", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("1", StringComparison.OrdinalIgnoreCase)) {
          ErrorDlgEnabled = true;
        } else if (mode.Equals ("off", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("false", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("no", StringComparison.OrdinalIgnoreCase) ||
            mode.Equals ("0", StringComparison.OrdinalIgnoreCase)) {
          ErrorDlgEnabled = false;
        } else {
          errorMessage = "Invalid ErrorDlg flag: " + mode;
        }
      } else {
          // ParseErrordlg stores at most one argument, so only nodes built some other way reach
          // this branch.
          errorMessage = "Invalid ErrorDlg command";
      }

      // Errors are printed and returned here, and the registry is not touched.
      if (errorMessage != null) {
        WriteLine (errorMessage);
        return -1;
      }

      return 0;
    }

    private CommandNode ParseExec (out string errorMessage)
    {
      // Collects the program to run and its arguments; -async and -suppressed are stored on the
      // node for EvalExec.
      CommandNode  node = new CommandNode(TokenType._Exec, EvalExec, lex.TokenContents, lex.LineNumber);

      string  arg = lex.NextWordOnLine();
      while (! string.IsNullOrEmpty(arg)) {
        if (arg.StartsWith("#")) {
          lex.RestOfLine();
          arg = null;
          break;
        } else if (string.Equals("-async", arg, StringComparison.OrdinalIgnoreCase)) {
          node.async = true;
        } else if (string.Equals("-suppressed", arg, StringComparison.OrdinalIgnoreCase)) {
          node.suppressed = true;
        } else if (string.Equals("-quiet", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-q", arg, StringComparison.OrdinalIgnoreCase)) {
          node.quiet = true;
        } else if (string.Equals("-help", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals("-h", arg, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(arg, "-?")) {
          DorsaZo.OpenManualSection(node.name);
          errorMessage = "Parsing stopped by 'help' request";
          return null;
        } else if (arg.StartsWith("-")) {
          errorMessage = "Syntax error: " + node.name + ": do not understand option: " + arg;
          return null;
        } else {
          // There is no limit: the first plain word is the command and the remaining words are its
          // arguments.
          node.args.Add(arg);
        }

        arg = lex.NextWordOnLine();
      }

      if (node.args.Count == 0) {
        errorMessage = "Syntax error: " + node.name + ": missing command";
        return null;
      }

      errorMessage = null;
      return node;
    }
  }
}
