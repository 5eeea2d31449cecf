/*
 * The last two entries of ErrorKeys are the two ClearKeys.
 */
using System.Xml.XPath;

namespace DorsaZo
{
	partial class MainForm
	{
		static readonly string[] ErrorKeys = { "handle", "object", "status", "error" };
		static readonly string[] ClearKeys = { "status", "error" };
	}
}
