using System;
using System.Text;

namespace DataMaxNet
{
	/// <summary>
	/// Builds one reply line: the prefix, the first field right after it, each next field after
	/// 0x1F, then CR LF. A bool is Y or N, a database null an empty field.
	/// </summary>
	internal sealed class FieldBuilder
	{
		private StringBuilder _line = new StringBuilder();
		private bool _first = true;

		public FieldBuilder(char prefix)
		{
			_line.Append(prefix);
		}

		private void Add(object value)
		{
			if (!_first)
				_line.Append('\x1F');
			_first = false;
			if (value is bool)
				_line.Append((bool)value ? 'Y' : 'N');
			else if (!(value is DBNull))
				_line.Append(value);
		}

		public static FieldBuilder operator +(FieldBuilder fb, object value)
		{
			fb.Add(value);
			return fb;
		}

		/// <summary>
		/// Adds an IP as eight hexadecimal digits, the form UserCommand.GetIP reads.
		/// </summary>
		public void AddIP(object ip)
		{
			Add(ip is int ? ((int)ip).ToString("X8") : ip);
		}

		public static implicit operator string(FieldBuilder fb)
		{
			return fb._line + "\r\n";
		}
	}
}
