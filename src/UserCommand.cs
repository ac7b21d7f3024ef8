/*
 * Base class for every protocol command. Clone(u, fields) makes an instance bound to its
 * connection and parsed fields before Execute runs. The reply helpers forward to the owning
 * UserConnection. The field getters turn a missing or malformed field into an exception whose
 * message callers pass to Nak. A static list of usage buckets, newest first, is shared by all
 * commands and guarded by a lock.
 */
using System;
using System.Collections;

namespace DataMaxNet.Commands
{
	internal abstract class UserCommand
	{
		#region Statistics
		/// <summary>
		/// One bucket of usage counters, stamped with the Unix time at which it was created.
		/// </summary>
		protected class Usage
		{
			public int _timeSegment = DataMax.UnixTime();
			public ushort _SMTPConnect = 0;
			public ushort _POPConnect = 0;
			public ushort _IMAPConnect = 0;

			public ushort _POPFailures = 0;
			public ushort _IMAPFailures = 0;

			public ushort _SMTPMessages = 0;
			public ulong _SMTPBytes = 0;
		}
		protected static ArrayList _Statistics = new ArrayList();

		static UserCommand()
		{
			// The list starts with one bucket so that index 0 exists on the first read.
			_Statistics.Insert(0, new Usage());
		}

		protected Usage CurrentStats
		{
			get
			{
				Usage stats;
				lock(_Statistics)
				{
					int now = DataMax.UnixTime();
					// A new bucket starts once the newest one is at least 10 seconds old. For
					// example, a bucket created at 1000 is replaced at index 0 by a read at 1010.
					if(now >= ((Usage) _Statistics[0])._timeSegment + 10)
						_Statistics.Insert(0, new Usage());
					// Buckets older than a week (604800 seconds) are dropped from the oldest end,
					// and at least one bucket is kept.
					while(_Statistics.Count > 1 &&
						((Usage) _Statistics[_Statistics.Count - 1])._timeSegment < now - 60*60*24*7)
					{
						_Statistics.RemoveAt(_Statistics.Count - 1);
					}
					stats = (Usage) _Statistics[0];
				}
				return stats;
			}
		}
		#endregion

		public abstract bool CanExecute(UserConnection u);
		public abstract void Execute();
		protected UserConnection Parent = null;
		protected string[] Fields;

		protected abstract UserCommand Clone();
		/// <summary>
		/// The protected Clone supplies a fresh subclass instance. This overload fills in Parent
		/// and Fields, which every helper below relies on.
		/// </summary>
		public UserCommand Clone(UserConnection u, string[] fields)
		{
			UserCommand ret = Clone();
			ret.Parent = u;
			ret.Fields = fields;
			return ret;
		}

		protected void Ack()
		{
			Parent.Ack();
		}
		protected void Ack(int id)
		{
			Parent.Ack(id);
		}
		protected void EndCommand()
		{
			Parent.EndCommand();
		}
		protected void Nak(Error e)
		{
			Parent.Nak(e);
		}
		protected void Nak(string s)
		{
			Parent.Nak(s);
		}
		protected void Warn()
		{
			Parent.Warn();
		}
		protected void Warn(int id)
		{
			Parent.Warn(id);
		}

		/// <summary>
		/// Throws, with the field index in the message, when the field is missing or int.Parse
		/// rejects it. For example, "12a" at offset 2 gives "Invalid Int field: 2 '12a'".
		/// </summary>
		protected int GetInt(int offset)
		{
			if(offset >= Fields.Length)
				throw new Exception("Missing Int field: " + offset);
			try
			{
				return int.Parse(Fields[offset]);
			}
			catch(Exception)
			{
				throw new Exception("Invalid Int field: " + offset + " '" + Fields[offset] + "'");
			}
		}
		public string GetStringNonBlank(int offset)
		{
			if(offset >= Fields.Length)
				throw new Exception("Missing string field " + offset);
			// The field is trimmed first, so a field of only spaces counts as blank.
			string s = Fields[offset].Trim();
			if(s.Length == 0)
				throw new Exception("Blank field: " + offset);
			return s;
		}
		public string GetString(int offset)
		{
			if(offset >= Fields.Length)
				throw new Exception("Missing string field " + offset);
			return Fields[offset].Trim();
		}
		public int GetIP(int offset)
		{
			if(offset >= Fields.Length)
				throw new Exception("Missing IP field " + offset);
			// Only exactly eight hex digits are accepted, such as "C0A80001". A set top bit gives
			// a negative int, so "FFFFFFFF" parses to -1.
			if(Fields[offset].Length == 8)
			{
				try
				{
					return int.Parse(Fields[offset], System.Globalization.NumberStyles.AllowHexSpecifier);
				}
				catch(Exception)
				{
					throw new Exception("Invalid IP field: " + offset + " '" + Fields[offset] + "'");
				}
			}
			else
				throw new Exception("Invalid IP field: " + offset + " '" + Fields[offset] + "'");
		}
		public bool GetBool(int offset)
		{
			if(offset >= Fields.Length)
				throw new Exception("Missing string field " + offset);
			string s = Fields[offset].Trim();
			// After trimming, only a single Y or N, in either case, is accepted.
			if(s.Length != 1)
				throw new Exception("Illegal flag field: " + offset);
			else if(char.ToUpper(s[0]) == 'Y')
				return true;
			else if(char.ToUpper(s[0]) == 'N')
				return false;
			else
				throw new Exception("Illegal flag field: " + offset);
		}

		protected void TagReply(string s)
		{
			Parent.TagReply(s);
		}
		protected void FlushClose()
		{
			Parent.FlushClose();
		}

		/// <summary>
		/// Joins dir and user with a backslash unless dir already ends in / or \. An empty dir
		/// yields just user, and "C:\mail" with "bob" gives "C:\mail\bob".
		/// </summary>
		protected static string BuildPath(string dir, string user)
		{
			string ret = dir;
			if(ret.Length > 0)
			{
				switch(ret[ret.Length - 1])
				{
					case '/':
					case '\\':
						break;
					default:
						ret += "\\";
						break;
				}
			}
			ret += user;
			return ret;
		}
	}
}
