/*
 * Pattern for %name% references: a letter, then letters, digits, _ or ., with an optional -digits
 * ending, as in %DSItem-3%.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.XPath;

using MsgKit;


namespace DorsaZo
{
	public partial class MainForm : Form
	{

		static readonly Regex Substitutable = new Regex( @"%([A-Za-z][A-Za-z0-9_.]*(?:-\d+)?)%" );

	}
}
