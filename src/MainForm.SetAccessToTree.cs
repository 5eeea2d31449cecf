/*
 * Implements several script commands for the form's interpreter: setparam, setprops, statuscheck,
 * pause, switchto and tree, plus helpers that edit an access-control XML fragment. Each command
 * has a Parse method and an Eval method. The Parse method reads the rest of the current line from
 * `lex` and returns a CommandNode bound to its Eval method, or null with a syntax message. The
 * Eval method runs later: it first checks `isRunning`, passes stored words through Substitute, and
 * returns 0 on success or a nonzero code with `errorMessage`. The commands share the current
 * session `DocuXML`, the session table `Contexts`, `UserVariables` and the registry status
 * setters.
 */
namespace DorsaZo;

public partial class MainForm : System.Windows.Forms.Form {
  /// <summary>
  /// Gives the principal whose dsref handle equals `handle` the child element named `grant` in
  /// every ace that matches it, and creates a new ace only when none matches. Calling it twice with
  /// the same arguments changes nothing the second time, because an existing grant element is left
  /// as it is.
  /// </summary>
  private void AddGrant ( System.Xml.XmlDocumentFragment acl, string handle, string grant ) {
    bool principalFound = false;
    foreach ( System.Xml.XmlNode ace in acl.SelectNodes ( "./acl/*" ) ) {
      System.Xml.XmlNode? principal = ace.SelectSingleNode ( "./principal/dsref" );
      // Comparing with `== true` makes an ace without principal/dsref count as no match; the
      // handle comparison is ordinal and case-sensitive.
      if ( principal?.Attributes! [ "handle" ].InnerText.Equals ( handle ) == true ) {
        principalFound = true;
        System.Xml.XmlNode? permissions = ace.SelectSingleNode ( "./grant" );
        // If the ace has no grant element, `permissions` is null, so the new element is created
        // but never attached and that ace gains no grant.
        if ( permissions?.SelectSingleNode ( "./" + grant ) == null ) {
          System.Xml.XmlElement? grantNode = acl.OwnerDocument? .CreateElement ( grant );
          if ( grantNode != null ) {
            permissions? .AppendChild ( grantNode );
          }
        }
      }
    }
    // Reached only when no ace carried the handle; the new ace goes at the end of the acl element,
    // and its principal and grant children are built in one step through InnerXml.
    if ( principalFound == false ) {
      // A fragment without an owner document cannot create elements, so in that case nothing is
      // added and no error is reported.
      if ( acl.OwnerDocument != null ) {
        System.Xml.XmlElement? ace = acl.OwnerDocument.CreateElement ( "ace" );
        acl.SelectSingleNode ( "./acl" ) ! .AppendChild ( ace ) ! .InnerXml =
        $"<principal><dsref handle=\"{handle}\"/></principal><grant><{grant}/></grant>";
      }
    }
  }

  /// <summary>
  /// Removes the `grant` child from every ace of the principal and leaves the ace itself in place,
  /// even when its grant element becomes empty. A grant that is not present is ignored. Only grant
  /// children are removed, so the ace list being walked is not altered.
  /// </summary>
  private void RevokeGrant ( System.Xml.XmlDocumentFragment acl, string handle, string grant ) {
    foreach ( System.Xml.XmlNode ace in acl.SelectNodes ( "./acl/*" ) ) {
      System.Xml.XmlNode? principal = ace.SelectSingleNode ( "./principal/dsref" );
      if ( principal?.Attributes! [ "handle" ].InnerText.Equals ( handle ) == true ) {
        System.Xml.XmlNode? permissions = ace.SelectSingleNode ( "./grant" );
        System.Xml.XmlNode? existingValue = permissions! .SelectSingleNode ( "./" + grant );
        if ( existingValue != null ) {
          permissions.RemoveChild ( existingValue );
        }
      }
    }
  }

  /// <summary>
  /// Every entry for the handle is removed whole, with all its grants. The entries are copied
  /// first, as removing one ends a walk of the live node list.
  /// </summary>
  private void PurgePrincipal ( System.Xml.XmlDocumentFragment acl, string handle ) {
    foreach ( System.Xml.XmlNode ace in System.Linq.Enumerable.ToList ( System.Linq.Enumerable.Cast<System.Xml.XmlNode> ( acl.SelectNodes ( "./acl/*" ) ) ) ) {
      System.Xml.XmlNode? principal = ace.SelectSingleNode ( "./principal/dsref" );
      if ( principal? .Attributes! [ "handle" ].InnerText.Equals ( handle ) == true ) {
        // The ace is removed from the acl element, its direct parent, so it disappears together
        // with its principal and all of its grants.
        acl.SelectSingleNode ( "./acl" ) ! .RemoveChild ( ace );
      }
    }
  }

  /// <summary>
  /// Accepts exactly two plain words, a parameter name and a value, plus the -q/-quiet and
  /// -h/-help/-? options in any position. Example: "setparam txpacket 4096" stores
  /// ["txpacket","4096"], while "setparam txpacket" fails with a missing value. Because any word
  /// that starts with '-' is taken as an option, a value such as "-1" is rejected as an unknown
  /// option.
  /// </summary>
  private CommandNode? ParseSetParam ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._SetParam, EvalSetParam, lex.TokenContents, lex.LineNumber );
    string? argValue = lex.NextWordOnLine ();
    while ( !string.IsNullOrEmpty ( argValue ) ) {
      if ( argValue.StartsWith ( "#" ) ) {
        // A word starting with '#' opens a comment: the rest of the line is passed to
        // lex.RestOfLine and no further arguments are read.
        lex.RestOfLine ();
        argValue = null;
        break;
      }
      else if ( string.Equals ( "-quiet", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-q", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.quiet = true;
      }
      else if ( string.Equals ( "-help", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-h", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( argValue, "-?" ) == true ) {
        // A help option opens the manual section and returns null, so the script is not run.
        DorsaZo.OpenManualSection ( node.name );
        errorMessage = "Parsing stopped by 'help' request";
        return null;
      }
      else if ( argValue.StartsWith ( "-" ) ) {
        errorMessage = $"Syntax error: {node.name}: do not understand option: {argValue}";
        return null;
      }
      else if ( node.args.Count == 0 && ValidParams.Contains ( argValue.ToLower () ) == false ) {
        errorMessage = $"Syntax error: {node.name}: unrecognized param name: {argValue}";
        return null;
      }
      else {
        node.args.Add ( argValue );
      }
      argValue = lex.NextWordOnLine ();
    }
    if ( node.args.Count == 0 ) {
      errorMessage = $"Syntax error: {node.name}: missing param name and value";
      return null;
    }
    else if ( node.args.Count == 1 ) {
      errorMessage = $"Syntax error: {node.name}: missing param value";
      return null;
    }
    else if ( node.args.Count > 2 ) {
      errorMessage = $"Syntax error: {node.name}: excess arguments";
      return null;
    }
    errorMessage = null;
    return node;
  }

  /// <summary>
  /// Returns -1 on user abort, without touching the registry. Any parameter error is printed,
  /// recorded with SetRegistryForError and returns 2. On success it returns 0 and, unless -quiet
  /// was given, echoes "param=value". The name is matched in lower case; only the value goes
  /// through Substitute.
  /// </summary>
  private int EvalSetParam ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      return -1;
    }
    errorMessage = null;
    string param = node.args [ 0 ].ToString () ! ;
    string value = Substitute ( node.args [ 1 ] ).ToString () ! ;
    switch ( param.ToLower () ) {
    case "server":
      SetRegistry ( "server", value );
      break;
    case "ipaddr":
    case "hostname":
        {
        System.UriBuilder u = DocuXML == null || DocuXML.DocuShareURL == null
          ? new System.UriBuilder ( "http://localhost/docushare" )
          : new System.UriBuilder ( DocuXML.DocuShareURL );
        // Any exception while building the URL becomes the error message, and the registry's
        // server value is then left unchanged.
        try {
          u.Host = value;
          SetRegistry ( "server", u.ToString () );
        }
        catch ( System.Exception ex ) {
          errorMessage = $"{node.name} {param}: {ex.Message}";
        }
        }
      break;
    case "port":
        {
        System.UriBuilder u = DocuXML == null || DocuXML.DocuShareURL == null
          ? new System.UriBuilder ( "http://localhost/docushare" )
          : new System.UriBuilder ( DocuXML.DocuShareURL );
        try {
          // A non-numeric value makes int.Parse throw, and an out-of-range port makes the
          // UriBuilder setter throw; both are reported through the catch below.
          u.Port = int.Parse ( value );
          SetRegistry ( "server", u.ToString () );
        }
        catch ( System.Exception ex ) {
          errorMessage = $"{node.name} {param}: {ex.Message}";
        }
        }
      break;
    // Both names set the same field. Only 0 or 1 is accepted, and non-numeric text is reported
    // with the parse exception's message.
    case "extend_uploadclashprompt":
    case "uploadclashprompt":
      try {
        int p = int.Parse ( value );
        if ( p == 0 || p == 1 ) {
          ParamUploadClashPrompt = p;
        }
        else {
          errorMessage = $"{node.name} {param}: value must be only 0 or 1";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    case "downloadclashprompt":
      try {
        int p = int.Parse ( value );
        if ( p == 0 || p == 1 ) {
          ParamDownloadClashPrompt = p;
        }
        else {
          errorMessage = $"{node.name} {param}: value must be only 0 or 1";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    case "uploadasnewdoc":
      try {
        int p = int.Parse ( value );
        if ( p == 0 || p == 1 ) {
          ParamUploadAsNewDoc = p;
        }
        else {
          errorMessage = $"{node.name} {param}: value must be only 0 or 1";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    // The value becomes the current session's token, so it applies only to that context; without a
    // session it is an error.
    case "auth":
      if ( DocuXML != null ) {
        DocuXML.AuthToken = value;
      }
      else {
        errorMessage = "authentication cookie is not set (no context)";
      }
      break;
    // Unlike the neighbouring flags, getname is stored in the registry as an integer rather than
    // in a field.
    case "getname":
      try {
        int p = int.Parse ( value );
        if ( p == 0 || p == 1 ) {
          SetRegistry ( "getname", p );
        }
        else {
          errorMessage = $"{node.name} {param}: value must be only 0 or 1";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    case "cacheexpireminutes":
      try {
        int p = int.Parse ( value );
        // The upper bound of 1440 minutes is one day; 0 is allowed.
        if ( p >= 0 && p <= 1440 ) {
          ParamCacheExpireMinutes = p;
        }
        else {
          errorMessage = $"{node.name} {param}: value must be between 0 and 1440 minutes (inclusive)";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    case "txpacket":
      try {
        int p = int.Parse ( value );
        if ( p > 0 && p <= 65535 ) {
          // With no session the value is range-checked but stored nowhere, and the command still
          // reports success.
          if ( DocuXML != null ) {
            DocuXML.TxPacketSize = p;
          }
        }
        else {
          errorMessage = $"{node.name} {param}: value must be between 1 and 65535 bytes (inclusive)";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    case "txtimeout":
      try {
        int p = int.Parse ( value );
        // Any positive number of milliseconds up to int.MaxValue is accepted; larger text fails in
        // int.Parse.
        if ( p > 0 ) {
          if ( DocuXML != null ) {
            DocuXML.TxTimeout = p;
          }
        }
        else {
          errorMessage = $"{node.name} {param}: value must be between 1 and {int.MaxValue} ms (inclusive)";
        }
      }
      catch ( System.Exception ex ) {
        errorMessage = $"{node.name} {param}: {ex.Message}";
      }
      break;
    // These names are rejected as read-only, with a message distinct from the "not supported" one
    // used below.
    case "error":
    case "localtime":
    case "pctime":
    case "status":
    case "time":
    case "timeoffset":
    case "userid":
    case "username":
    case "version":
      errorMessage = $"{node.name}: cannot set {param}";
      break;
    case "proxy":
      errorMessage = $"{node.name} {param}: not supported";
      break;
    case "serverreadonly":
      errorMessage = $"{node.name} {param}: not supported";
      break;
    // proxy, serverreadonly and any other name all end with the same "not supported" error.
    default:
      errorMessage = $"{node.name} {param}: not supported";
      break;
    }
    if ( errorMessage == null ) {
      if ( node.quiet == false ) {
        Write ( param );
        Write ( "=" );
        WriteLine ( value );
      }
    }
    else {
      WriteLine ( errorMessage );
      SetRegistryForError ( node.name );
      return 2;
    }
    return 0;
  }

  /// <summary>
  /// The first plain word is the handle; every later plain word must contain '='. There is no upper
  /// limit on their number, and a handle alone is accepted, in which case EvalSetProps sends an
  /// empty patch. Example: "setprops H title=Report keywords=x".
  /// </summary>
  private CommandNode? ParseSetProps ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._SetProps, EvalSetProps, lex.TokenContents, lex.LineNumber );
    string? argValue = lex.NextWordOnLine ();
    while ( !string.IsNullOrEmpty ( argValue ) ) {
      if ( argValue.StartsWith ( "#" ) ) {
        lex.RestOfLine ();
        argValue = null;
        break;
      }
      else if ( string.Equals ( "-quiet", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-q", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.quiet = true;
      }
      else if ( string.Equals ( "-help", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-h", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( argValue, "-?" ) == true ) {
        DorsaZo.OpenManualSection ( node.name );
        errorMessage = "Parsing stopped by 'help' request";
        return null;
      }
      else if ( argValue.StartsWith ( "-" ) ) {
        errorMessage = $"Syntax error: {node.name}: Do not understand option {argValue}";
        return null;
      }
      else if ( node.args.Count > 0 && argValue.Contains ( "=" ) == false ) {
        errorMessage = $"Syntax error: {node.name}: property missing '='; should be: propName=propValue";
        return null;
      }
      else {
        node.args.Add ( argValue );
      }
      argValue = lex.NextWordOnLine ();
    }
    if ( node.args.Count == 0 ) {
      errorMessage = $"Syntax error: {node.name}: missing handle value";
      return null;
    }
    errorMessage = null;
    return node;
  }

  /// <summary>
  /// Validates every name=value pair before touching the server. It then sends a single DoPropPatch
  /// with all of them, so any failure before that call leaves the object unchanged. After a
  /// successful patch it copies the values into UserVariables, sets DSHandle and DSObject, and
  /// clears the registry error. Every failure returns -1 and records the error.
  /// </summary>
  private int EvalSetProps ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      SetRegistryForError ( node.name );
      return -1;
    }
    if ( DocuXML == null ) {
      errorMessage = "Not logged in";
      SetRegistryForError ( node.name );
      return -1;
    }
    diagnosticStream? .Write ( System.DateTime.Now.ToString ( "HH:mm:ss.fff " ) );
    // The raw handle word is logged before substitution, so the two log lines show the handle
    // before and after Substitute.
    diagnosticStream?.WriteLine ( "Processing setprops on " + ( string ) node.args [ 0 ] );
    diagnosticStream?.Flush ();
    string handleText = Substitute ( node.args [ 0 ] ).ToString () ! ;
    diagnosticStream?.Write ( System.DateTime.Now.ToString ( "HH:mm:ss.fff " ) );
    diagnosticStream?.WriteLine ( "Substituted handle: " + handleText );
    diagnosticStream?.Flush ();
    // CorrectHandle may rewrite handleText. handleClass supplies the class part and
    // handleIndex the numeric part for DSHandle.
    errorMessage = this.CorrectHandle ( ref handleText, out string handleClass, out int handleIndex );
    if ( errorMessage != null ) {
      errorMessage = $"{node.name}: {errorMessage}";
      SetRegistryForError ( node.name );
      return -1;
    }
    // The class part is lower-cased, so property keys are looked up in the form "class.property",
    // all in lower case.
    string dsClass = handleClass.ToLower ();
    System.Collections.Generic.Dictionary<string, string> setPropList = new ();
    if ( node.args.Count > 1 ) {
      for ( int j = 1; j < node.args.Count; j++ ) {
        // A limit of 2 keeps later '=' characters in the value: "description=a=b" gives key
        // "description" and value "a=b". The parser ensured that every pair word contains '=', so
        // index 1 exists.
        string [] propAndValue = ( ( string ) node.args [ j ] ).Split ( new char [] { '=' }, 2 );
        string key = propAndValue [ 0 ].ToLower ();
        string propName;
        // MapToDS turns a user alias into a server property name; a name without an alias is used
        // as typed, lower-cased.
        if ( MapToDS.ContainsKey ( key ) ) {
          propName = MapToDS [ key ];
        }
        else {
          propName = key;
        }
        // ClarifyProperties, keyed for example "document.title", both checks that the property
        // exists for this class and gives the exact server name used in the patch. Error messages
        // keep the user's own spelling.
        string testKey = $"{dsClass}.{propName}";
        if ( !DocuXML.ClarifyProperties.ContainsKey ( testKey ) ) {
          errorMessage = $"{node.name}: Not a recognized property: {handleClass}.{propAndValue [ 0 ]}";
          SetRegistryForError ( node.name );
          return -1;
        }
        // 22/07/06 Identify an attempt to set 'entityOwner' and abort
        if ( propName.Equals ( "entityowner" ) ) {
          errorMessage = $"{node.name}: {propAndValue [ 0 ]} property cannot be changed";
          SetRegistryForError ( node.name );
          return -1;
        }
        // Only the value goes through Substitute here; the name was matched as written.
        string propValue = Substitute ( propAndValue [ 1 ] ).ToString () ! ;
        // Date properties are parsed in the current culture as local time and sent in UTC. For
        // example, 10:00 at UTC+1 is sent as 09:00 with a 'Z' suffix. Text that does not parse is
        // sent unchanged.
        if ( DocuXML.PropertyFormat.TryGetValue ( testKey, out string? format ) == true ) {
          if ( format == "iso8601" ) {
            if ( System.DateTime.TryParse ( propValue, out System.DateTime localDate ) ) {
              propValue = localDate.ToUniversalTime ().ToString ( "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture );
            }
          }
          else if ( format == "rfc1123" ) {
            if ( System.DateTime.TryParse ( propValue, out System.DateTime localDate ) ) {
              // Same conversion as above, but written in the RFC 1123 "GMT" layout with invariant
              // culture, so day and month names are English.
              propValue = localDate.ToUniversalTime ().ToString ( "ddd, d MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture );
            }
          }
        }
        // Each server property may appear only once per command. A second occurrence, also
        // through another alias, fails the command and nothing is patched.
        if ( setPropList.ContainsKey ( DocuXML.ClarifyProperties [ testKey ] ) ) {
          errorMessage = $"{node.name}: {propAndValue [ 0 ]} property given more than once";
          SetRegistryForError ( node.name );
          return -1;
        }
        // The dictionary is keyed by server property name, which is also what the duplicate check
        // above uses.
        setPropList.Add ( DocuXML.ClarifyProperties [ testKey ], propValue );
        diagnosticStream?.Write ( System.DateTime.Now.ToString ( "HH:mm:ss.fff " ) );
        diagnosticStream?.WriteLine ( $"Preparing to set " + DocuXML.ClarifyProperties [ testKey ] + $"=\"{propValue}\"" );
        diagnosticStream?.Flush ();
      }
    }
    // An empty or null result from DoPropPatch means failure. Its error message is returned as is,
    // without the command-name prefix used by the other errors.
    if ( string.IsNullOrEmpty ( DocuXML.DoPropPatch ( handleText, setPropList, out errorMessage ) ) ) {
      SetRegistryForError ( node.name );
      return -1;
    }
    // Each patched property is also stored as a script variable named after its lower-cased server
    // name, and an older value is overwritten.
    foreach ( System.Collections.Generic.KeyValuePair<string, string> kvp in setPropList ) {
      string key = kvp.Key.ToLower ();
      if ( UserVariables.ContainsKey ( key ) ) {
        UserVariables [ key ] = kvp.Value;
      }
      else {
        UserVariables.Add ( key, kvp.Value );
      }
    }
    diagnosticStream? .Write ( System.DateTime.Now.ToString ( "HH:mm:ss.fff " ) );
    diagnosticStream?.WriteLine ( "Setting DSHandle=" + handleIndex.ToString () );
    diagnosticStream?.Flush ();
    // DSHandle gets the numeric part that CorrectHandle returned and DSObject the corrected handle
    // text, so later commands can refer to this object.
    SetVariable ( "DSHandle", handleIndex );
    diagnosticStream? .Write ( System.DateTime.Now.ToString ( "HH:mm:ss.fff " ) );
    diagnosticStream?.WriteLine ( "Setting DSObject=" + handleText );
    diagnosticStream?.Flush ();
    SetVariable ( "DSObject", handleText );
    SetRegistryClear ( node.name );
    errorMessage = null;
    return 0;
  }

  /// <summary>
  /// Reads at most one token, dequoted, and has no option handling: "-q" would be kept as the flag
  /// and fail when run. A comment token ends the line without an error.
  /// </summary>
  private CommandNode? ParseStatusCheck ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._StatusCheck, EvalStatusCheck, lex.TokenContents, lex.LineNumber );
    if ( lex.NextOnLine () == true && lex.Token != TokenType.Comment ) {
      node.args.Add ( Dequote ( lex.TokenContents ) );
    }
    if ( lex.NextOnLine () == true && lex.Token != TokenType.Comment ) {
      errorMessage = $"Syntax error: {node.name}: excess arguments";
      return null;
    }
    errorMessage = null;
    return node;
  }

  /// <summary>
  /// With no argument it prints the current state. "on" and "off" are matched case-insensitively;
  /// any other flag returns 1 rather than -1.
  /// </summary>
  private int EvalStatusCheck ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      return -1;
    }
    errorMessage = null;
    if ( node.args.Count == 0 ) {
      WriteLine ( "StatusCheck " + ( this.StatusCheck ? "on" : "off" ) );
      return 0;
    }
    else if ( node.args.Count == 1 ) {
      string flag = Substitute ( node.args [ 0 ] ).ToString () ! ;
      if ( flag.Equals ( "on", System.StringComparison.OrdinalIgnoreCase ) ) {
        this.StatusCheck = true;
        return 0;
      }
      else if ( flag.Equals ( "off", System.StringComparison.OrdinalIgnoreCase ) ) {
        this.StatusCheck = false;
        return 0;
      }
      errorMessage = $"Invalid StatusCheck flag: {flag}";
      return 1;
    }
    errorMessage = "Invalid StatusCheck command";
    return 1;
  }

  /// <summary>
  /// Takes at most one plain word, the duration in seconds; a second word is an error.
  /// </summary>
  private CommandNode? ParsePause ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._Pause, EvalPause, lex.TokenContents, lex.LineNumber );
    string? argValue = lex.NextWordOnLine ();
    while ( !string.IsNullOrEmpty ( argValue ) ) {
      if ( argValue.StartsWith ( "#" ) ) {
        lex.RestOfLine ();
        argValue = null;
        break;
      }
      else if ( string.Equals ( "-quiet", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-q", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.quiet = true;
      }
      else if ( string.Equals ( "-help", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
      string.Equals ( "-h", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( argValue, "-?" ) == true ) {
        DorsaZo.OpenManualSection ( node.name );
        errorMessage = "Parsing stopped by 'help' request";
        return null;
      }
      else if ( argValue.StartsWith ( "-" ) ) {
        errorMessage = $"Syntax error: {node.name}: do not understand option: {argValue}";
        return null;
      }
      else if ( node.args.Count < 1 ) {
        node.args.Add ( argValue );
      }
      else {
        errorMessage = $"Syntax error: {node.name}: excess arguments";
        return null;
      }
      argValue = lex.NextWordOnLine ();
    }
    errorMessage = null;
    return node;
  }

  private int EvalPause ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      return -1;
    }
    // A missing duration stays 0. Zero or less prints the wait-until-Resume message instead of a
    // timed one, and the dialog, which takes no negative duration, is given 0.
    int duration = 0;
    if ( node.args.Count > 0 ) {
      string value = Substitute ( node.args [ 0 ] ).ToString () ! ;
      // The duration is parsed only after substitution, so a variable may supply it. Text that is
      // not an integer stops the script with -1.
      if ( int.TryParse ( value, out duration ) == false ) {
        errorMessage = $"Do not understand duration: {value}";
        return -1;
      }
    }
    if ( node.quiet == false ) {
      if ( duration > 0 ) {
        Write ( "Pausing for " );
        Write ( duration.ToString () );
        WriteLine ( " seconds" );
      }
      else {
        WriteLine ( "Pausing until user Resumes" );
      }
    }
    using PauseDialog dlg = new PauseDialog ( duration > 0 ? duration : 0 );
    // Cancel is treated as a user abort. Any other dialog result lets the script continue with 0.
    if ( dlg.ShowDialog () == System.Windows.Forms.DialogResult.Cancel ) {
      if ( node.quiet == false ) {
        WriteTimestamp ();
        WriteLine ( "Execution Aborted." );
      }
      errorMessage = "User abort";
      return -1;
    }
    errorMessage = null;
    return 0;
  }

  /// <summary>
  /// Takes up to two plain words, a server and then a user, or the -list option instead of them.
  /// "switchto alpha bob" stores two args, "switchto -list" stores none, and giving both forms, or
  /// neither, is a syntax error.
  /// </summary>
  private CommandNode? ParseSwitchTo ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._SwitchTo, EvalSwitchTo, lex.TokenContents, lex.LineNumber );
    string? argValue = lex.NextWordOnLine ();
    while ( !string.IsNullOrEmpty ( argValue ) ) {
      if ( argValue.StartsWith ( "#" ) ) {
        lex.RestOfLine ();
        argValue = null;
        break;
      }
      else if ( string.Equals ( "-quiet", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( "-q", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.quiet = true;
      }
      else if ( string.Equals ( "-list", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.listed = true;
      }
      else if ( string.Equals ( "-help", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( "-h", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( argValue, "-?" ) == true ) {
        DorsaZo.OpenManualSection ( node.name );
        errorMessage = "Parsing stopped by 'help' request";
        return null;
      }
      else if ( argValue.StartsWith ( "-" ) ) {
        errorMessage = $"Syntax error: {node.name}: do not understand option: {argValue}";
        return null;
      }
      else if ( node.args.Count < 2 ) {
        node.args.Add ( argValue );
      }
      else {
        errorMessage = $"Syntax error: {node.name}: excess arguments";
        return null;
      }
      argValue = lex.NextWordOnLine ();
    }
    if ( node.args.Count > 0 && node.listed == true ) {
      errorMessage = $"Syntax error: {node.name}: cannot specify both -list option and server value";
      return null;
    }
    else if ( node.args.Count == 0 && node.listed == false ) {
      errorMessage = $"Syntax error: {node.name}: missing server value";
      return null;
    }
    errorMessage = null;
    return node;
  }

  /// <summary>
  /// Makes a stored context the current session: first by exact "server/user" key, then by unique
  /// prefix match. It prints the new URL and user unless -quiet was given, and points DSHandle and
  /// DSObject at that user. With -list it only prints the table.
  /// </summary>
  private int EvalSwitchTo ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      return -1;
    }
    if ( node.listed == true ) {
      WriteContextList ();
      errorMessage = null;
      return 0;
    }
    string server = Substitute ( node.args [ 0 ] ).ToString () ! ;
    string? user = node.args.Count > 1 ? Substitute ( node.args [ 1 ] ).ToString () ! : null;
    string key = server.ToLower ();
    // If the user word substitutes to an empty string, the exact lookup uses the server alone. The
    // prefix loop below tests only `user != null`, so it then accepts any context that has a user
    // part.
    if ( string.IsNullOrEmpty ( user ) == false ) {
      key = key + "/" + user!.ToLower ();
    }
    // An exact key wins even when other keys share the prefix, so "alpha" chooses that context
    // over "alphabet".
    if ( Contexts.ContainsKey ( key ) == true ) {
      DocuXML = Contexts [ key ];
      ToolStripURL.Text = DocuXML.DocuShareURL;
    }
    else {
      // Prefix matching is case-insensitive. With contexts "alpha/bob" and "alpha/ann", "al" alone
      // matches two and fails, while "al b" matches one. A key without a user part matches only
      // when no user is given.
      int count = 0;
      ObrefenHttpXML? matchedContext = null;
      foreach ( System.Collections.Generic.KeyValuePair<string, ObrefenHttpXML> kvp in Contexts ) {
        string [] tokens = kvp.Key.Split ( new char [] { '/' } );
        if ( tokens [ 0 ].StartsWith ( server, System.StringComparison.OrdinalIgnoreCase ) == true ) {
          if ( user != null ) {
            if ( tokens.Length > 1 && tokens [ 1 ].StartsWith ( user, System.StringComparison.OrdinalIgnoreCase ) == true ) {
              count++;
              matchedContext = kvp.Value;
            }
          }
          else {
            count++;
            matchedContext = kvp.Value;
          }
        }
      }
      if ( count == 1 ) {
        DocuXML = matchedContext!;
        ToolStripURL.Text = DocuXML.DocuShareURL;
      }
      else if ( count > 1 ) {
        errorMessage = $"{node.name}: multiple contexts found which match {server}";
        if ( !string.IsNullOrEmpty ( user ) ) {
          errorMessage += "/" + user;
        }
        return -1;
      }
      else {
        errorMessage = $"{node.name}: no context found which matches {server}";
        if ( !string.IsNullOrEmpty ( user ) ) {
          errorMessage += "/" + user;
        }
        return -1;
      }
    }
    if ( node.quiet == false ) {
      Write ( "Context switched to: " );
      WriteLine ( DocuXML.DocuShareURL );
      Write ( "User: " );
      Write ( DocuXML.UserName );
      Write ( " (" );
      Write ( DocuXML.UserHandle );
      WriteLine ( ")" );
    }
    // After a switch, DSHandle and DSObject refer to the logged-in user of the new context, not to
    // an object from before the switch.
    SetVariable ( "DSHandle", DocuXML.UserIndex );
    SetVariable ( "DSObject", DocuXML.UserHandle );
    errorMessage = null;
    return 0;
  }

  // Prints the known sessions (Contexts) as a Server/User/URL table, for switchto and mapserver -list.
  private void WriteContextList () {
    // Padding does not truncate, so a server name longer than 24 characters pushes the following
    // columns to the right.
    WriteLine ( string.Format ( "{0,-24} {1,-16} {2}", "Server", "User", "URL" ) );
    WriteLine ( new string ( '-', 24 ) + " " + new string ( '-', 16 ) + " " + new string ( '-', 60 ) );
    foreach ( System.Collections.Generic.KeyValuePair<string, ObrefenHttpXML> kvp in Contexts ) {
      string [] tokens = kvp.Key.Split ( new char [] { '/' } );
      ObrefenHttpXML docuXml = kvp.Value;
      // Keys without a '/' user part show "*" in the User column.
      if ( tokens.Length > 1 ) {
        WriteLine ( string.Format ( "{0,-24} {1,-16} {2}", tokens [ 0 ], tokens [ 1 ], docuXml.DocuShareURL ) );
      }
      else {
        WriteLine ( string.Format ( "{0,-24} {1,-16} {2}", tokens [ 0 ], "*", docuXml.DocuShareURL ) );
      }
    }
  }

  /// <summary>
  /// Accepts -all, -flat, -depth=N, max_hits=N and output=PATH, the last two with or without a
  /// leading '-', plus at most one handle. N must be a positive integer. Because the output= and
  /// max_hits= tests come before the generic '-' test, the forms without a dash are not taken as
  /// the handle.
  /// </summary>
  private CommandNode? ParseTree ( out string? errorMessage ) {
    CommandNode node = new CommandNode ( TokenType._Tree, EvalTree, lex.TokenContents, lex.LineNumber );
    string? argValue = lex.NextWordOnLine ();
    while ( !string.IsNullOrEmpty ( argValue ) ) {
      if ( argValue.StartsWith ( "#" ) ) {
        lex.RestOfLine ();
        argValue = null;
        break;
      }
      else if ( string.Equals ( "-all", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.allVersions = true;
      }
      else if ( string.Equals ( "-flat", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ) {
        node.flat = true;
      }
      else if ( argValue.StartsWith ( "-depth=", System.StringComparison.OrdinalIgnoreCase ) == true ) {
        // Splitting with a limit of 2 makes "-depth=" give an empty value, which is reported as
        // missing rather than throwing.
        string depthValue = argValue.Split ( new char [] { '=' }, 2 ) [ 1 ];
        if ( !string.IsNullOrEmpty ( depthValue ) ) {
          if ( int.TryParse ( depthValue, out int depth ) ) {
            if ( depth > 0 ) {
              node.depth = depth;
            }
            else {
              errorMessage = $"Syntax error: {node.name}: depth value must be greater than zero: {argValue}";
              return null;
            }
          }
          else {
            errorMessage = $"Syntax error: {node.name}: depth value must be an integer: {argValue}";
            return null;
          }
        }
        else {
          errorMessage = $"Syntax error: {node.name}: depth value missing: {argValue}";
          return null;
        }
      }
      else if ( argValue.StartsWith ( "max_hits=", System.StringComparison.OrdinalIgnoreCase ) == true ||
        argValue.StartsWith ( "-max_hits=", System.StringComparison.OrdinalIgnoreCase ) == true ) {
        string maxHitsValue = argValue.Split ( new char [] { '=' }, 2 ) [ 1 ];
        if ( !string.IsNullOrEmpty ( maxHitsValue ) ) {
          if ( int.TryParse ( maxHitsValue, out int max_hits ) ) {
            if ( max_hits > 0 ) {
              node.max_hits = max_hits;
            }
            else {
              errorMessage = $"Syntax error: {node.name}: max_hits value must be greater than zero: {argValue}";
              return null;
            }
          }
          else {
            errorMessage = $"Syntax error: {node.name}: max_hits value must be an integer: {argValue}";
            return null;
          }
        }
        else {
          errorMessage = $"Syntax error: {node.name}: max_hits value missing: {argValue}";
          return null;
        }
      }
      else if ( argValue.StartsWith ( "output=", System.StringComparison.OrdinalIgnoreCase ) == true ||
        argValue.StartsWith ( "-output=", System.StringComparison.OrdinalIgnoreCase ) == true ) {
        // Only the path text is stored here; it is substituted when the command runs.
        string outputValue = argValue.Split ( new char [] { '=' }, 2 ) [ 1 ];
        if ( !string.IsNullOrEmpty ( outputValue ) ) {
          node.outputFile = outputValue;
        }
        else {
          errorMessage = $"Syntax error: {node.name}: output value missing: {argValue}";
          return null;
        }
      }
      else if ( string.Equals ( "-help", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( "-h", argValue, System.StringComparison.OrdinalIgnoreCase ) == true ||
        string.Equals ( argValue, "-?" ) == true ) {
        DorsaZo.OpenManualSection ( node.name );
        errorMessage = "Parsing stopped by 'help' request";
        return null;
      }
      else if ( argValue.StartsWith ( "-" ) ) {
        errorMessage = $"Syntax error: {node.name}: do not understand option: {argValue}";
        return null;
      }
      else if ( node.args.Count == 0 ) {
        node.args.Add ( argValue );
      }
      else {
        errorMessage = $"Syntax error: {node.name}: excess arguments: {argValue}";
        return null;
      }
      argValue = lex.NextWordOnLine ();
    }
    errorMessage = null;
    return node;
  }

  /// <summary>
  /// Resolves the target, either the given handle or the current collection, through CorrectHandle,
  /// which also yields the class name. It then dispatches on that class: collections go to
  /// TreeColl, documents and "Version" to TreeFile, and mail messages to TreeMailMessage. Any other
  /// class is an error.
  /// </summary>
  private int EvalTree ( CommandNode node, out string? errorMessage ) {
    if ( isRunning == false ) {
      errorMessage = "User abort";
      return -1;
    }
    if ( DocuXML == null ) {
      errorMessage = "Not logged in";
      return -1;
    }
    string targetHandle;
    string? qualification;
    if ( node.args.Count > 0 ) {
      targetHandle = Substitute ( node.args [ 0 ] ).ToString () ! ;
      errorMessage = this.CorrectHandle ( ref targetHandle, out qualification );
      if ( string.IsNullOrEmpty ( errorMessage ) == false ) {
        errorMessage = $"{node.name}: {errorMessage}";
        return -1;
      }
    }
    else {
      targetHandle = DocuXML.CurrentCollection ! ;
      // A null current collection is taken to mean DocuShare Home, which this command refuses to
      // list.
      if ( targetHandle == null ) {
        errorMessage = $"{node.name}: No current collection; cannot 'tree' DocuShare Home";
        return -1;
      }
      errorMessage = this.CorrectHandle ( ref targetHandle, out qualification );
      if ( string.IsNullOrEmpty ( errorMessage ) == false ) {
        errorMessage = $"{node.name}: {errorMessage}";
        return -1;
      }
    }
    string? localPath = null;
    if ( string.IsNullOrEmpty ( node.outputFile ) == false ) {
      localPath = Substitute ( node.outputFile ) .ToString ();
    }
    using System.IO.FileStream? FS = localPath != null ? System.IO.File.Create ( localPath ) : null;
    using System.IO.StreamWriter? SW = FS != null ? new System.IO.StreamWriter ( FS, System.Text.Encoding.Unicode ) : null;
    // With output=PATH, File.Create overwrites any existing file and the text is written as
    // UTF-16. Both writers are disposed when this method returns, after the whole tree has been
    // written.
    if ( DocuXML.ClassCollection.Contains ( qualification ) ) {
      return TreeColl ( node, SW, 0, targetHandle, out errorMessage );
    }
    else if ( DocuXML.ClassDocument.Contains ( qualification ) || qualification.Equals ( "Version" ) ) {
      return TreeFile ( node, SW, targetHandle, out errorMessage );
    }
    else if ( DocuXML.ClassMailMessage.Contains ( qualification ) ) {
      return TreeMailMessage ( node, SW, targetHandle, out errorMessage );
    }
    errorMessage = $"{node.name}: do not know how to do that on {targetHandle}";
    return -1;
  }
  /// <summary>
  /// Lists the immediate members of a collection and calls itself for each member collection,
  /// adding one space of indentation per level unless -flat is set. Level 0 first prints a header.
  /// Without -all only collections are printed. The first failure at any level ends the whole walk
  /// with -1, and lines already written stay.
  /// </summary>
  private int TreeColl ( CommandNode node, System.IO.StreamWriter? SW, int level, string collHandle, out string? errorMessage ) {
    if ( level == 0 ) {
      if ( SW != null ) {
        SW.Write ( "Directory Hierarchy of " );
        SW.Write ( collHandle );
        SW.Write ( " (" );
        SW.Write ( DocuXML! .DocuShareURL );
        SW.Write ( ")" );
        SW.WriteLine ();
        SW.WriteLine ();
      }
      else {
        Write ( "Directory Hierarchy of " );
        Write ( collHandle );
        Write ( " (" );
        Write ( DocuXML! .DocuShareURL );
        Write ( ")" );
        WriteLine ();
        WriteLine ();
      }
    }
    // PROPFIND depth "1" returns the collection and its direct members, so deeper levels come only
    // from the recursion.
    System.Xml.XmlDocument? responseXml = DocuXML!.DoPropFind ( collHandle, treePropList, "1", out errorMessage );
    if ( responseXml == null ) {
      return -1;
    }
    System.Collections.Generic.List<DSObj> dsObjList = DocuXML.ParsePropfind ( responseXml, out errorMessage );
    foreach ( DSObj dsObj in dsObjList ) {
      // The collection itself is in its own PROPFIND result and is skipped by comparing handles.
      if ( dsObj.Handle == collHandle ) {
        continue;
      }
      // The class is the text before the first '-' of the handle and decides both whether an entry
      // is printed and whether it is descended into.
      string classCode = dsObj.Handle.Split ( new char [] { '-' } ) [ 0 ];
      if ( node.allVersions == true || DocuXML.ClassCollection.Contains ( classCode ) == true ) {
        if ( level > 0 && node.flat == false ) {
          string indentation = new string ( ' ', level );
          if ( SW != null ) {
            SW.Write ( indentation );
          }
          else {
            Write ( indentation );
          }
        }
        string getLastModified = string.Empty;
        if ( dsObj.properties.ContainsKey ( "getlastmodified" ) ) {
          // The server date is parsed in the RFC 1123 layout with en-US names, marked as UTC and
          // shown in local time. A missing date leaves the text after the comma empty.
          System.DateTime t = System.DateTime.ParseExact ( dsObj.properties [ "getlastmodified" ], "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
            new System.Globalization.CultureInfo ( "en-US" ) );
          t = System.DateTime.SpecifyKind ( t, System.DateTimeKind.Utc );
          getLastModified = t.ToLocalTime ().ToString ( "dddd, MMMM dd, yyyy h:mm:ss tt" );
        }
        if ( SW != null ) {
          SW.Write ( dsObj.Title );
          SW.Write ( " (" );
          SW.Write ( dsObj.Handle );
          SW.Write ( ", " );
          SW.Write ( getLastModified );
          SW.WriteLine ( ")" );
        }
        else {
          Write ( dsObj.Title );
          Write ( " (" );
          Write ( dsObj.Handle );
          Write ( ", " );
          Write ( getLastModified );
          WriteLine ( ")" );
        }
        if ( DocuXML.ClassCollection.Contains ( classCode ) ) {
          int length = 0;
          // A missing or non-numeric memberlength counts as 0, so such collections are printed but
          // not opened.
          if ( dsObj.properties.ContainsKey ( "memberlength" ) && int.TryParse ( dsObj.properties [ "memberlength" ], out length ) == false ) {
            length = 0;
          }
          if ( length > 0 ) {
            // A negative depth means no limit. Otherwise depth counts printed levels: with
            // -depth=2, level 0 recurses because 1 < 2, and level 1 does not, because 2 < 2 is
            // false.
            if ( node.depth < 0 || level + 1 < node.depth ) {
              // A child's failure is passed straight up, and the remaining siblings are not
              // listed.
              int ret = this.TreeColl ( node, SW, level + 1, dsObj.Handle, out errorMessage );
              if ( ret < 0 ) {
                return -1;
              }
            }
          }
        }
      }
    }
    errorMessage = null;
    return 0;
  }
}
