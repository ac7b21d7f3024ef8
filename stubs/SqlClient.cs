// Stand-in for System.Data.SqlClient: SQL Server can't run here, so PostgreSQL stands in for it and
// this small client hands each command on to Npgsql. Only the members that the program calls.
// Before a command's text reaches PostgreSQL, the T-SQL that the program's SQL uses is rewritten
// (outside quoted text): [Name] becomes Name, EXECUTE Name a, b calls the function Name(a, b),
// statements that follow each other with no separator are split with ';', and @@IDENTITY is the ID
// just generated, as a decimal. Values come back as SQL Server's: a bigint (COUNT(*)) as an int.
// In a transaction, a statement that fails is undone alone and the transaction goes on, as there.
using System.Collections.Generic;
using System.Data;
using System.Text;
using Npgsql;

namespace System.Data.SqlClient
{
	public class SqlConnection : IDisposable
	{
		internal NpgsqlConnection Npgsql;

		public SqlConnection(string connectionString)
		{
			Npgsql = new NpgsqlConnection(connectionString);
		}

		public void Open()
		{
			Npgsql.Open();
		}

		public SqlTransaction BeginTransaction()
		{
			return new SqlTransaction { Npgsql = Npgsql.BeginTransaction() };
		}

		public void Dispose()
		{
			Npgsql.Dispose();
		}
	}

	public class SqlTransaction
	{
		internal NpgsqlTransaction Npgsql;

		public void Commit()
		{
			Npgsql.Commit();
		}

		public void Rollback()
		{
			Npgsql.Rollback();
		}
	}

	public class SqlException : Exception
	{
		/// <summary>
		/// SQL Server's error number, where the program tests one: 2601 for a duplicate key, 547 for
		/// a foreign-key conflict.
		/// </summary>
		public int Number;

		internal SqlException(PostgresException x) : base(x.MessageText, x)
		{
			Number = x.SqlState == PostgresErrorCodes.UniqueViolation ? 2601
				: x.SqlState == PostgresErrorCodes.ForeignKeyViolation ? 547 : 0;
		}
	}

	public class SqlParameterCollection
	{
		internal List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

		public void AddWithValue(string name, object value)
		{
			Values.Add(new KeyValuePair<string, object>(name, value ?? DBNull.Value));
		}
	}

	public class SqlCommand
	{
		private static readonly string[] StatementStarts = { "SELECT", "INSERT", "UPDATE", "DELETE", "EXECUTE" };

		private SqlConnection _connection;
		public string CommandText;
		public SqlParameterCollection Parameters = new SqlParameterCollection();
		public SqlTransaction Transaction;

		public SqlCommand(string text, SqlConnection connection)
		{
			CommandText = text;
			_connection = connection;
		}

		public SqlCommand(string text, SqlConnection connection, SqlTransaction transaction) : this(text, connection)
		{
			Transaction = transaction;
		}

		public SqlDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
		{
			return Run();
		}

		public int ExecuteNonQuery()
		{
			return Run().RecordsAffected;
		}

		public object ExecuteScalar()
		{
			SqlDataReader reader = Run();
			return reader.Read() ? reader[0] : null;
		}

		private SqlDataReader Run()
		{
			bool execute;
			string text = Rewrite(CommandText, out execute);
			NpgsqlConnection connection = _connection.Npgsql;
			// A procedure's cursors live only as long as its transaction.
			using NpgsqlTransaction own = execute && Transaction == null ? connection.BeginTransaction() : null;
			NpgsqlTransaction transaction = Transaction?.Npgsql ?? own;
			SqlDataReader result = new SqlDataReader();
			try
			{
				Transaction?.Npgsql.Save("statement");
				using (NpgsqlCommand command = new NpgsqlCommand(text, connection, transaction))
				{
					foreach (KeyValuePair<string, object> p in Parameters.Values)
						command.Parameters.AddWithValue(p.Key, p.Value);
					Read(command, result);
				}
				if (result.Cursors)
				{
					// A procedure that returns several result sets gives refcursors: each is one
					// result set, in order.
					List<object[]> cursors = result.Sets[0].Rows;
					result = new SqlDataReader();
					foreach (object[] cursor in cursors)
						using (NpgsqlCommand fetch = new NpgsqlCommand("FETCH ALL IN \"" + cursor[0] + "\"", connection, transaction))
							Read(fetch, result);
				}
				own?.Commit();
			}
			catch (PostgresException x)
			{
				Transaction?.Npgsql.Rollback("statement");
				throw new SqlException(x);
			}
			return result;
		}

		private static void Read(NpgsqlCommand command, SqlDataReader result)
		{
			using NpgsqlDataReader reader = command.ExecuteReader();
			do
			{
				if (reader.FieldCount == 0)
					continue;
				result.Cursors = reader.GetDataTypeName(0) == "refcursor";
				SqlDataReader.ResultSet set = new SqlDataReader.ResultSet { FieldCount = reader.FieldCount };
				while (reader.Read())
				{
					object[] row = new object[reader.FieldCount];
					reader.GetValues(row);
					for (int i = 0; i < row.Length; i++)
						if (row[i] is long)
							row[i] = (int)(long)row[i];
					set.Rows.Add(row);
				}
				result.Sets.Add(set);
			} while (reader.NextResult());
			result.RecordsAffected += Math.Max(reader.RecordsAffected, 0);
		}

		/// <summary>
		/// Rewrites the T-SQL that the program sends into PostgreSQL's dialect; execute tells
		/// whether it calls a procedure.
		/// </summary>
		internal static string Rewrite(string sql, out bool execute)
		{
			StringBuilder sb = new StringBuilder(sql.Length + 16);
			string statement = null;
			bool values = false, closeCall = false;
			int depth = 0;
			execute = false;
			for (int i = 0; i < sql.Length;)
			{
				char c = sql[i];
				if (c == '\'')
				{
					int end = sql.IndexOf('\'', i + 1);
					while (end + 1 < sql.Length && sql[end + 1] == '\'')
						end = sql.IndexOf('\'', end + 2);
					sb.Append(sql, i, end + 1 - i);
					i = end + 1;
				}
				else if (c == '[')
				{
					int end = sql.IndexOf(']', i);
					sb.Append(sql, i + 1, end - i - 1);
					i = end + 1;
				}
				else if (string.Compare(sql, i, "@@IDENTITY", 0, 10, StringComparison.OrdinalIgnoreCase) == 0)
				{
					sb.Append("lastval()::numeric");
					i += 10;
				}
				else if (char.IsLetter(c) && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || "_@.".IndexOf(sql[i - 1]) >= 0)))
				{
					int end = i;
					while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
						++end;
					string word = sql.Substring(i, end - i).ToUpperInvariant();
					// A statement keyword at the top level starts the next statement, but for the
					// SELECT of an INSERT ... SELECT.
					if (depth == 0 && Array.IndexOf(StatementStarts, word) >= 0 && !(word == "SELECT" && statement == "INSERT" && !values))
					{
						if (statement != null)
							sb.Append(closeCall ? ");" : ";");
						statement = word;
						values = closeCall = false;
						if (word == "EXECUTE")
						{
							// EXECUTE Name a, b: a call of the function Name(a, b)
							while (char.IsWhiteSpace(sql[end]))
								++end;
							int name = end;
							while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_' || sql[end] == '.'))
								++end;
							sb.Append("SELECT * FROM ").Append(sql, name, end - name).Append('(');
							execute = closeCall = true;
							i = end;
							continue;
						}
					}
					values |= word == "VALUES";
					sb.Append(sql, i, end - i);
					i = end;
				}
				else
				{
					depth += c == '(' ? 1 : c == ')' ? -1 : 0;
					sb.Append(c);
					++i;
				}
			}
			if (closeCall)
				sb.Append(')');
			return sb.ToString();
		}
	}

	public class SqlDataReader
	{
		internal class ResultSet
		{
			public int FieldCount;
			public List<object[]> Rows = new List<object[]>();
		}

		internal List<ResultSet> Sets = new List<ResultSet>();
		internal bool Cursors;
		internal int RecordsAffected;
		private int _set = 0;
		private int _row = -1;

		private object[] Row
		{
			get { return Sets[_set].Rows[_row]; }
		}

		public bool Read()
		{
			return _set < Sets.Count && ++_row < Sets[_set].Rows.Count;
		}

		public bool NextResult()
		{
			_row = -1;
			return ++_set < Sets.Count;
		}

		public void Close()
		{
		}

		public int FieldCount
		{
			get { return _set < Sets.Count ? Sets[_set].FieldCount : 0; }
		}

		public object this[int i]
		{
			get { return Row[i]; }
		}

		public bool IsDBNull(int i)
		{
			return Row[i] is DBNull;
		}

		// The typed getters throw on a database null, as SQL Server's do.
		public int GetInt32(int i)
		{
			return Convert.ToInt32(Row[i]);
		}

		public byte GetByte(int i)
		{
			return Convert.ToByte(Row[i]);
		}

		public bool GetBoolean(int i)
		{
			return (bool)Row[i];
		}

		public string GetString(int i)
		{
			return (string)Row[i];
		}
	}
}
