using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DataMaxNet
{
	/// <summary>
	/// The start: listens on the port that the command line names, against the database that its
	/// connection string names, and keeps the live connections.
	/// </summary>
	internal sealed class DataMax
	{
		internal sealed class ConnectionList : List<UserConnection>
		{
		}

		// The licence figures come from a registration that only the maker can grant; nothing in
		// this program grants them, so they keep their unlicensed values.
		public static readonly int NumUsers = 0, NumSMTP = 0, NumPOP = 0, NumIMAP = 0, NumQueue = 0;
		public static readonly int NumUserVirus = 0, NumDomainVirus = 0, VirusCheckType = 0;
		public static readonly int Expiration = 0, VirusExpiration = 0;
		public static readonly bool UseInternalScan = false;

		private static ConnectionList _connections = new ConnectionList();

		/// <summary>
		/// Arguments: the listening port, then the database connection string.
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: DataMaxNet <port> <connection string>");
				Environment.Exit(2);
			}
			DBPool.Start(args[1]);
			TcpListener listener = new TcpListener(IPAddress.Any, int.Parse(args[0]));
			listener.Start();
			Log("Listening on port " + args[0], EventLogEntryType.Information);
			while (true)
			{
				Socket s = listener.AcceptSocket();
				lock (_connections)
				{
					_connections.Add(new UserConnection(s));
				}
			}
		}

		public static void Disconnected(UserConnection c)
		{
			lock (_connections)
			{
				_connections.Remove(c);
			}
		}

		/// <summary>
		/// Every connection that started as a service.
		/// </summary>
		public static ConnectionList GetServiceConnections()
		{
			return Find(ServiceType.None, null);
		}

		public static ConnectionList GetServiceConnections(ServiceType t)
		{
			return Find(t, null);
		}

		/// <summary>
		/// The service connection of that type from that host, else null.
		/// </summary>
		public static UserConnection GetServiceConnections(ServiceType t, string host)
		{
			ConnectionList found = Find(t, host);
			return found.Count > 0 ? found[0] : null;
		}

		// Type None stands for any service.
		private static ConnectionList Find(ServiceType t, string host)
		{
			ConnectionList found = new ConnectionList();
			lock (_connections)
			{
				foreach (UserConnection c in _connections)
				{
					if (c.SVCType != ServiceType.None && (t == ServiceType.None || c.SVCType == t)
						&& (host == null || c._hostName == host))
						found.Add(c);
				}
			}
			return found;
		}

		public static void Log(string text, EventLogEntryType type)
		{
			Console.WriteLine(type + ": " + text);
		}

		/// <summary>
		/// Whole seconds since 1970.
		/// </summary>
		public static int UnixTime()
		{
			return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}
}
