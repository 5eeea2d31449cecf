/*
 * Represents a repository object by its handle, a title and a string-to-string property map.
 * Equality and hash codes use only Handle, compared case-sensitively, while CompareTo sorts by
 * title, then by handle prefix, then by handle number.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;

using MsgKit;

namespace DorsaZo
{
	public class DSObj : IEquatable<DSObj> , IComparable<DSObj>
	{
		public string Handle { get; private set; }
		public string Title;
		public Dictionary< string , string > properties;

		public DSObj ( string startHandle )
		{
			Handle = startHandle;
			properties = new Dictionary< string , string >();
		}

		public override bool Equals( object obj )
		{
			if (obj == null) return false;
			DSObj objAsDS = obj as DSObj;
			if (objAsDS == null) return false;
			return Equals(objAsDS);
		}

		public bool Equals ( DSObj other )
		{
			if ( other == null ) return false;
			return Handle.Equals( other.Handle );
		}

		public override int GetHashCode()
		{
			return Handle.GetHashCode();
		}

		// IComparable
		public int CompareTo(DSObj other)
		{
			if (other == null)
				return 1;

			int result = String.Compare(this.Title, other.Title , true);
			if (result != 0)
				return result;

			string[] hParts1 = this.Handle.Split(new char[] {  '-' });
			string[] hParts2 = other.Handle.Split(new char[] {  '-' });

			result = String.Compare(hParts1[0], hParts2[0] , true);

			if (result != 0)
				return result;

			// Each handle must contain '-' followed by an integer, or the Split indexing or
			// int.Parse throws. With the same title, "F-9" against "F-10" has tied prefixes, and 9
			// < 10 gives -1, where a plain string compare would put them the other way round.
			int number1 = int.Parse(hParts1[1]);
			int number2 = int.Parse(hParts2[1]);

			if (number1 < number2)
				return -1;
			else if (number1 > number2)
				return 1;
			else
				return 0;
		}
	}
}
