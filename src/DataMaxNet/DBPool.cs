using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace DataMaxNet
{
	/// <summary>
	/// Runs database work on pooled connections, and the helpers that the commands' SQL goes through.
	/// </summary>
	internal static class DBPool
	{
		public delegate void DataOperation(SqlConnection sql);

		private static string _connectionString;

		public static void Start(string connectionString)
		{
			_connectionString = connectionString;
		}

		/// <summary>
		/// Runs op on another thread with an open pooled connection; an operation may queue more.
		/// </summary>
		public static void QueueWork(DataOperation op)
		{
			ThreadPool.QueueUserWorkItem(delegate(object state)
			{
				try
				{
					using (SqlConnection sql = new SqlConnection(_connectionString))
					{
						sql.Open();
						op(sql);
					}
				}
				catch (Exception x)
				{
					DataMax.Log(x.ToString(), EventLogEntryType.Error);
				}
			});
		}

		/// <summary>
		/// Every {n} in the format becomes a parameter holding args[n].
		/// </summary>
		private static SqlCommand Command(SqlConnection sql, string format, object[] args)
		{
			SqlCommand cmd = new SqlCommand(Regex.Replace(format, @"\{(\d+)\}", "@p$1"), sql);
			for (int i = 0; i < args.Length; i++)
				cmd.Parameters.AddWithValue("@p" + i, args[i]);
			return cmd;
		}

		public static SqlDataReader Execute(SqlConnection sql, string format, params object[] args)
		{
			return Command(sql, format, args).ExecuteReader();
		}

		public static SqlDataReader ExecuteSingle(SqlConnection sql, string format, params object[] args)
		{
			return Command(sql, format, args).ExecuteReader(CommandBehavior.SingleRow);
		}

		public static object ExecuteScalar(SqlConnection sql, string format, params object[] args)
		{
			return Command(sql, format, args).ExecuteScalar();
		}

		public static int ExecuteNonQuery(SqlConnection sql, string format, params object[] args)
		{
			return Command(sql, format, args).ExecuteNonQuery();
		}

		public static string GetNullString(SqlDataReader reader, int i)
		{
			return reader.IsDBNull(i) ? "" : reader.GetString(i);
		}

		/// <summary>
		/// An SQL string literal, its quotes doubled.
		/// </summary>
		public static string SqlQuote(string s)
		{
			return "'" + s.Replace("'", "''") + "'";
		}
	}
}
