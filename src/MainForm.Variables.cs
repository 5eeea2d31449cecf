using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.XPath;

using MsgKit;

namespace DorsaZo
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Resolves a script variable case-insensitively. It checks built-in DS names first, then
		/// user variables, then the environment. An unknown name comes back as "%name%", so the
		/// reference stays as written.
		/// </summary>
		private object GetVariable( string name )
		{
			string lowName = name.ToLower();

			if ( lowName == "dshandle" )
				return GetRegistryInt( "handle" );
			else if ( lowName == "dsobject" )
				return GetRegistryStr( "object" );
			else if ( lowName == "dsstatus" )
				return GetRegistryInt( "status" );
			else if ( lowName == "dserror" )
				return GetRegistryInt( "error" );
			else if ( lowName == "dscommand" )
				return GetRegistryStr( "command" );
			else if ( lowName == "dsitemcount" )
				return DSItemCount;
			else if ( lowName == "dsresultcount" )
				return DSResultCount;
			else if ( lowName == "dssearchhitcount" )
				return DSSearchHitCount;
			else if ( lowName == "dspath" )
				return DSPath;
			else if ( lowName.StartsWith( "dsitem-" ) ) {
				// Indexed forms are 1-based, so "dsitem-3" reads DSItemHandle[2]. A suffix that is
				// not an integer makes int.Parse throw.
				int index = int.Parse( name.Substring( 7 ) );
				--index;
				// The index is checked against both the count and the array length. Past either
				// one, the reference is returned unresolved.
				if (index >= 0 && index < DSItemCount && DSItemHandle != null && index < DSItemHandle.Length){
					return DSItemHandle[ index ];
				} else {
					return string.Format( "%{0}%" , name );
				}
			} else if ( lowName.StartsWith( "dsresult-" ) ) {
				int index = int.Parse( name.Substring( 9 ) );
				--index;
				if (index >= 0 && index < DSResultCount && DSResultHandle != null && index < DSResultHandle.Length)
					return DSResultHandle[ index ];
				else
					return string.Format( "%{0}%" , name );
			} else if ( lowName.StartsWith( "dssearchhit-" ) ) {
				int index = int.Parse( name.Substring( 12 ) );
				--index;
				if (index >= 0 && index < DSSearchHitCount && DSSearchHitHandle != null && index < DSSearchHitHandle.Length)
					return DSSearchHitHandle[ index ];
				else
					return string.Format( "%{0}%" , name );
			} else if ( UserVariables.ContainsKey( lowName ) )
				return UserVariables[ lowName ];

			// The environment lookup uses the name as given, not lowered.
			string envValue = System.Environment.GetEnvironmentVariable( name );
			if ( envValue != null )
				return envValue;

			return string.Format( "%{0}%" , name );
		}

		/// <summary>
		/// Built-in names write through to the registry or to DS fields. The cast throws
		/// InvalidCastException when the value has the wrong type, such as a string for DSHandle.
		/// Indexed names are read-only. Any other name becomes a user variable keyed in lower case.
		/// </summary>
		private void SetVariable( string name , object value )
		{
			string lowName = name.ToLower();

			if ( lowName == "dshandle" )
				SetRegistry ( "handle" , (int) value );
			else if ( lowName == "dsobject" )
				SetRegistry ( "object" , (string) value );
			else if ( lowName == "dsstatus" )
				SetRegistry ( "status" , (int) value );
			else if ( lowName == "dserror" )
				SetRegistry ( "error" , (int) value );
			else if ( lowName == "dscommand" )
				SetRegistry ( "command" , (string) value );
			else if ( lowName == "dsitemcount" )
				DSItemCount = (int) value;
			else if ( lowName == "dsresultcount" )
				DSResultCount = (int) value;
			else if ( lowName == "dssearchhitcount" )
				DSSearchHitCount = (int) value;
			else if ( lowName == "dspath" )
				DSPath = (string) value;
			else if ( lowName.StartsWith( "dsitem-" ) )
				throw new ApplicationException( "Cannot set value of: " + name );
			else if ( lowName.StartsWith( "dsresult-" ) )
				throw new ApplicationException( "Cannot set value of: " + name );
			else if ( lowName.StartsWith( "dssearchhit-" ) )
				throw new ApplicationException( "Cannot set value of: " + name );

			else if ( UserVariables.ContainsKey( lowName ) )
				UserVariables[ lowName ] = value;
			else
				UserVariables.Add( lowName , value );
		}

		/// <summary>
		/// Strips one enclosing pair of "", '' or curly quotes. Mismatched or unquoted strings, and
		/// a lone quote, are returned unchanged.
		/// </summary>
		private string Dequote( string inString )
		{
			if (inString.Length < 2)
				return inString;
			if (inString.StartsWith("\"") && inString.EndsWith("\""))
				inString = inString.Substring(1, inString.Length - 2);
			else if (inString.StartsWith("'") && inString.EndsWith("'"))
				inString = inString.Substring(1, inString.Length - 2);
			else if (inString.StartsWith("“") && inString.EndsWith("”"))
				inString = inString.Substring(1, inString.Length - 2);

			return inString;
		}

		/// <summary>
		/// Replaces %name% references in a string, and non-strings pass through. When the whole
		/// string is one reference, the variable's own value is returned with its type kept.
		/// </summary>
		private object Substitute( object inObject )
		{
			if ( ! (inObject is string) )
				return inObject;
			string retString = inObject.ToString();
			Match match;
			int filterStart = 0;
			// Each value put in: its variable and the length of the text after it. A reference
			// inside a value put in for the same variable stays as written, so a value that refers
			// to itself, or two that refer to each other, cannot make the scan go on for ever.
			var putIn = new List<KeyValuePair<string , int>>();
			while ( filterStart < retString.Length
			        && ( match = Substitutable.Match( retString , filterStart ) ).Success ) {
				string matchedKey = match.Groups[ 1 ].Value;
				string lowKey = matchedKey.ToLower();
				bool inOwnValue = putIn.Exists( p => p.Key == lowKey && match.Index < retString.Length - p.Value );

				if ( ! inOwnValue && IsDefined( lowKey ) ) {
					object variableValue = GetVariable( lowKey );

					if ( match.Groups[ 0 ].Length == retString.Length )
						return variableValue;

					// Replace swaps this reference, and the value put in is scanned in turn.
					// Scanning restarts at 0 because the string has changed.
					retString = retString.Remove( match.Index , match.Length ).Insert( match.Index , variableValue.ToString() );
					putIn.Add( new KeyValuePair<string , int>( lowKey , retString.Length - match.Index - variableValue.ToString().Length ) );
					filterStart = 0;
				} else {
					string envValue = inOwnValue ? null : System.Environment.GetEnvironmentVariable( matchedKey );
					if ( envValue != null ) {

						if ( match.Groups[ 0 ].Length == retString.Length )
							return envValue;

						retString = retString.Remove( match.Index , match.Length ).Insert( match.Index , envValue );
						putIn.Add( new KeyValuePair<string , int>( lowKey , retString.Length - match.Index - envValue.Length ) );
						filterStart = 0;
					} else
						filterStart = match.Index + matchedKey.Length + 1;
				}
			}
			return retString;
		}

		/// <summary>
		/// The %name% references in a string that Substitute can put a value in for, those of a
		/// defined or environment variable, found as Substitute scans: the closing percent sign
		/// of one reference may open the next.
		/// </summary>
		private List<string> SubstitutableReferences( string inString )
		{
			var references = new List<string>();
			for ( Match match = Substitutable.Match( inString ) ; match.Success ; match = Substitutable.Match( inString , match.Index + match.Length - 1 ) ) {
				string matchedKey = match.Groups[ 1 ].Value;
				if ( IsDefined( matchedKey.ToLower() ) || System.Environment.GetEnvironmentVariable( matchedKey ) != null )
					references.Add( match.Value.ToLower() );
			}
			return references;
		}
	}
}
