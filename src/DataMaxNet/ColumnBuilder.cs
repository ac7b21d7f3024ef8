using System;
using System.Collections.Generic;
using System.Globalization;

namespace DataMaxNet
{
	/// <summary>
	/// Column names with their values as SQL literals, for InsertBuilder and UpdateBuilder. A bad
	/// value throws with a message that names the column.
	/// </summary>
	internal abstract class ColumnBuilder
	{
		protected List<string> _names = new List<string>();
		protected List<string> _values = new List<string>();

		public void AddInt(string name, int value)
		{
			_names.Add(name);
			_values.Add(value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Blank text is 0.
		/// </summary>
		public void AddInt(string name, string text)
		{
			int value = 0;
			if (text.Trim().Length > 0 && !int.TryParse(text, out value))
				throw new Exception("Invalid Int field: " + name + " '" + text + "'");
			AddInt(name, value);
		}

		public void AddString(string name, string text)
		{
			_names.Add(name);
			_values.Add(DBPool.SqlQuote(text));
		}

		public void AddStringNonBlank(string name, string text)
		{
			if (text.Trim().Length == 0)
				throw new Exception("Blank field: " + name);
			AddString(name, text);
		}

		/// <summary>
		/// Y is 1, N is 0.
		/// </summary>
		public void AddBit(string name, string flag)
		{
			switch (flag.Trim().ToUpper())
			{
				case "Y":
					AddInt(name, 1);
					break;
				case "N":
					AddInt(name, 0);
					break;
				default:
					throw new Exception("Illegal flag field: " + name + " '" + flag + "'");
			}
		}

		/// <summary>
		/// An IP as eight hexadecimal digits, as UserCommand.GetIP reads it.
		/// </summary>
		public void AddIP(string name, string text)
		{
			int ip;
			if (text.Length != 8 || !int.TryParse(text, NumberStyles.AllowHexSpecifier, null, out ip))
				throw new Exception("Invalid IP field: " + name + " '" + text + "'");
			AddInt(name, ip);
		}
	}
}
