using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.XPath;

using MsgKit;

namespace DorsaZo
{
	// Implement *some* bits of Windows wildmat() syntax
	// specifically / and \ match and either ? or * can match an empty set
	public partial class MainForm : Form
	{

		/// <summary>
		/// Unit labels, smallest first.
		/// </summary>
		private static readonly string[] suffixes = { "B" , "KB" , "MB" , "GB" , "TB" };


		// Cache for saving Contexts in Context declarations.
		private static readonly Dictionary< string , ObrefenHttpXML > Contexts =
		    new Dictionary< string , ObrefenHttpXML >();

		/// <summary>
		/// Case-insensitive recursive match of pattern against name. * consumes any
		/// run of characters, including none. ? consumes one character, or none once the name is
		/// used up and more pattern follows. "*.TXT" matches "notes.txt".
		/// </summary>
		public static bool WinMatch( string pattern , string name )
		{
			if ( pattern.Length == 0 && name.Length == 0 )
				return true;
			if ( pattern.Length > 1 && pattern[ 0 ] == '*' && name.Length == 0 )
				return false;
			if ( pattern.Length > 1 && pattern[ 0 ] == '?' && name.Length == 0 )
				return WinMatch( pattern.Substring( 1 ) , name );
			if ( ( pattern.Length != 0 && name.Length != 0 && pattern[ 0 ] == '?' )
			        || ( pattern.Length != 0 && name.Length != 0
			             && char.ToUpperInvariant( pattern[ 0 ] ) ==
			             char.ToUpperInvariant( name[ 0 ] ) ) )
				return WinMatch( pattern.Substring( 1 ) , name.Substring( 1 ) );
			// Try * as empty first, then let it swallow one more character of the name.
			return pattern.Length > 0 && pattern[ 0 ] == '*'
			       && ( WinMatch( pattern.Substring( 1 ) , name )
			            || WinMatch( pattern , name.Substring( 1 ) ) );

		}

		// We want to tell the difference between regex * and a file wildcard.
		public static bool RegexMatch( string pattern, string target )
		{
			// True only when the first match spans the whole target: "a.*" matches "abc", but "b"
			// does not. An invalid pattern throws ArgumentException.
			Regex rx = new Regex(pattern);
			return rx.IsMatch( target ) && rx.Match( target ).Value.Equals(target);
		}

		private static readonly HashSet<string> ExcludedProperties = new HashSet<string>
			( StringComparer.OrdinalIgnoreCase
		)
		{
			"displayname",
			"versions",
			"client_data",
			"cfSpecialWords",
			"isRoot",
			"rm_instance_handle",
			"highest_version_used",
			"space",
			"copiedFrom",
			"autoMovePreferredVersion",
			"creationdate",
			"canAddVersions",
			"getlastmodified",
			"getcontentlength",
			"isInteract",
			"routing_template_id",
			"lastSynchronized",
			"locale",
			"document",
			"temp",
			"readyForDeclare",
			"cfCopyID",
			"isRecord",
			"abstract",
			"isPlaceholder",
			"add_as_draft",
			"entityowner",
			"parents",
			"children",
			"modified_by",
			"memberlength",
			"lockdiscovery",
			"preferred_version_id",
			"acl",
			"handle",
			"href"
		};

		/// <summary>
		/// Uses the default case-sensitive comparer, unlike the other sets here.
		/// </summary>
		private static readonly HashSet<string> SearchModifiers = new HashSet<string>
		{
			"max_hits",
			"scope",
			"entity",
			"contains",
			"object_type",
			"title",
			"file",
			"owner",
			"modified_by",
			"created_from",
			"created_to",
			"modified_from",
			"modified_to"
		};

		static readonly HashSet<string> treePropList = new HashSet<string>
			( StringComparer.OrdinalIgnoreCase
		)
		{
			"handle",
			"displayname",
			"document",
			"getlastmodified",
			"getcontentlength",
			"memberlength"
		};

		public static readonly Regex OnlyDigits = new Regex( @"^\d+$" );

		/// <summary>
		/// For example "doc-12" or "doc-12/3": a prefix, a number, and an optional number after the
		/// slash.
		/// </summary>
		public static readonly Regex LooksLikeHandle =
		    new Regex( @"^([A-Za-z]\w*)-(\d+)(?:/(\d+))?$" );

		/// <summary>
		/// For example "C12" or "c12".
		/// </summary>
		public static readonly Regex LooksLikeCollectionShorthand =
		    new Regex( "^[Cc]\\d+$" );

		/// <summary>
		/// For example "F7" or "f7/2".
		/// </summary>
		public static readonly Regex LooksLikeFileShorthand =
		    new Regex( @"^[Ff]\d+(?:/\d+)?$" );
	}
}
