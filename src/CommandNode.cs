/*
 * Holds one parsed script command: its token type, source line, display name, option flags and
 * settings, argument list, an optional nested then-clause node, and the Evaluator delegate that
 * runs it. The constructor fixes type, line and name, sets every flag false, and starts depth and
 * max_hits at -1. It also leaves args as an empty list for the caller to fill. An Evaluator takes
 * the node it runs on and reports failure text through its out parameter, and ErrorCode names the
 * two codes 0 and -1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml.XPath;

using MsgKit;

namespace DorsaZo
{
	public class CommandNode
	{
		/// <summary>
		/// Chooses the display name in the constructor, and a type with no case there cannot be
		/// built into a node.
		/// </summary>
		public readonly TokenType type;
		public readonly int lineNumber;
		public readonly string name;
		public bool suppressed;
		public bool locked;
		public bool linked;
		public bool listed;
		public bool longFormat;
		public bool quiet;
		public bool compound;
		public bool allVersions;
		public bool flat;
		public bool regex;
		public bool async;
		public int depth;
		public int max_hits;
		public bool mailMessage;
		public bool jobTicket;
		public bool renditionMode;
		public string parentHandle;
		public string outputFile;
		public string customObject;
		/// <summary>
		/// Created empty by the constructor, so it is never null on a new node, and its items are
		/// untyped objects.
		/// </summary>
		public List<object> args;
		/// <summary>
		/// Null after construction; when set it is another full CommandNode, so nodes can chain.
		/// </summary>
		public CommandNode thenClause;
		/// <summary>
		/// Stored as passed with no null check, so a node may carry no evaluator.
		/// </summary>
		public Evaluator eval;
		public delegate int Evaluator( CommandNode node, out string errorMessage );

		public enum ErrorCode { Success = 0, OperationFailed = -1 }

		/// <summary>
		/// commandText is the command as written, and a leading "@" marks the node suppressed.
		/// type, lineNumber and name are set only here.
		/// </summary>
		public CommandNode( TokenType argType, Evaluator evaluator, string commandText, int argLineNumber )
		{
			type = argType;
			lineNumber = argLineNumber;
			args = new List<object>();
			eval = evaluator;
			// StartsWith is called on commandText directly, so a null text throws
			// NullReferenceException and no node is made. Only "@" as the very first character
			// counts, so " @Dir" is not suppressed.
			suppressed = commandText.StartsWith("@");
			locked = false;
			linked = false;
			listed = false;
			longFormat = false;
			quiet = false;
			compound = false;
			allVersions = false;
			flat = false;
			regex = false;
			async = false;
			// depth and max_hits start at -1, not the zero an int field gets by default.
			depth = -1;
			max_hits = -1;
			mailMessage = false;
			jobTicket = false;
			renditionMode = false;
			parentHandle = null;
			customObject = null;
			thenClause = null;

			// Most names are the token with its leading underscore dropped, with the casing
			// changed for a few: _Clearcache gives "ClearCache" and _Mapserver gives "MapServer".
			// Label and _If get the two-part names "Goto-Label" and "If-Then".
			switch ( type ) {
			case	TokenType.Label:
				name = "Goto-Label";
				break;
			case	TokenType._AddMember:
				name = "AddMember";
				break;
			case	TokenType._CD:
				name = "CD";
				break;
			case	TokenType._Clearcache:
				name = "ClearCache";
				break;
			case	TokenType._CLS:
				name = "CLS";
				break;
			case	TokenType._Copy:
				name = "Copy";
				break;
			case	TokenType._CreateGroup:
				name = "CreateGroup";
				break;
			case	TokenType._CreateUser:
				name = "CreateUser";
				break;
			case	TokenType._Delete:
				name = "Delete";
				break;
			case	TokenType._DeleteGroup:
				name = "DeleteGroup";
				break;
			case	TokenType._DeleteUser:
				name = "DeleteUser";
				break;
			case	TokenType._Dir:
				name = "Dir";
				break;
			case	TokenType._Disown:
				name = "Disown";
				break;
			case	TokenType._Echo:
				name = "Echo";
				break;
			case	TokenType._Edit:
				name = "Edit";
				break;
			case	TokenType._Errordlg:
				name = "ErrorDlg";
				break;
			case	TokenType._Eventlog:
				name = "EventLog";
				break;
			case	TokenType._Exec:
				name = "Exec";
				break;
			case	TokenType._Exit:
				name = "Exit";
				break;
			case	TokenType._Get:
				name = "Get";
				break;
			case	TokenType._GetHandle:
				name = "GetHandle";
				break;
			case	TokenType._GetParam:
				name = "GetParam";
				break;
			case	TokenType._GetProps:
				name = "GetProps";
				break;
			case	TokenType._GetSchema:
				name = "GetSchema";
				break;
			case	TokenType._Goto:
				name = "Goto";
				break;
			case	TokenType._Help:
				name = "Help";
				break;
			case	TokenType._History:
				name = "History";
				break;
			case	TokenType._If:
				name = "If-Then";
				break;
			case	TokenType._LCD:
				name = "LCD";
				break;
			case	TokenType._LDir:
				name = "LDir";
				break;
			case	TokenType._Let:
				name = "Let";
				break;
			case	TokenType._Lineage:
				name = "Lineage";
				break;
			case	TokenType._ListRenditions:
				name = "ListRenditions";
				break;
			case	TokenType._Lock:
				name = "Lock";
				break;
			case	TokenType._Login:
				name = "Login";
				break;
			case	TokenType._Logout:
				name = "Logout";
				break;
			case	TokenType._LOpen:
				name = "LOpen";
				break;
			case	TokenType._Mapserver:
				name = "MapServer";
				break;
			case	TokenType._Mkdir:
				name = "Mkdir";
				break;
			case	TokenType._Move:
				name = "Move";
				break;
			case	TokenType._NewVersion:
				name = "NewVersion";
				break;
			case	TokenType._Open:
				name = "Open";
				break;
			case	TokenType._Pause:
				name = "Pause";
				break;
			case	TokenType._Progress:
				name = "Progress";
				break;
			case	TokenType._Prompt:
				name = "Prompt";
				break;
			case	TokenType._Put:
				name = "Put";
				break;
			case	TokenType._RemoveMember:
				name = "RemoveMember";
				break;
			case	TokenType._RemoveProps:
				name = "RemoveProps";
				break;
			case	TokenType._Rename:
				name = "Rename";
				break;
			case	TokenType._Replicate:
				name = "Replicate";
				break;
			case	TokenType._ResumeOnError:
				name = "ResumeOnError";
				break;
			case	TokenType._Search:
				name = "Search";
				break;
			case	TokenType._SetAccess:
				name = "SetAccess";
				break;
			case	TokenType._SetParam:
				name = "SetParam";
				break;
			case	TokenType._SetProps:
				name = "SetProps";
				break;
			case	TokenType._StatusCheck:
				name = "StatusCheck";
				break;
			case	TokenType._SwitchTo:
				name = "SwitchTo";
				break;
			case	TokenType._Tree:
				name = "Tree";
				break;
			case	TokenType._Unlock:
				name = "Unlock";
				break;
			case	TokenType._UnMapServer:
				name = "UnMapServer";
				break;
			case	TokenType._UpdateSchema:
				name = "UpdateSchema";
				break;
			case	TokenType._WebLogin:
				name = "WebLogin";
				break;
			case	TokenType._WriteLog:
				name = "WriteLog";
				break;
			default:
				// A TokenType with no case here throws, so every constructed node has a non-null
				// name.
				throw new ArgumentOutOfRangeException( "argType" );
			}
		}
	}
}
