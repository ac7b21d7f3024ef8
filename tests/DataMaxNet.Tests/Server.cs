using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataMaxNet.Tests;

/// <summary>
/// The program as the README starts it: DataMax on a free loopback port, against the test database
/// that DATAMAX_TEST_DB names.
/// </summary>
public sealed class Server : IDisposable
{
	public readonly int Port;
	private readonly Process _process;

	public Server()
	{
		string db = Environment.GetEnvironmentVariable("DATAMAX_TEST_DB")
			?? throw new InvalidOperationException("DATAMAX_TEST_DB must hold the test database's connection string (README)");
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DataMaxNet.dll"));
		start.ArgumentList.Add(Port.ToString());
		start.ArgumentList.Add(db);
		_process = Process.Start(start)!;
		// Its first line tells that it listens.
		TaskCompletionSource<string?> first = new TaskCompletionSource<string?>();
		_process.OutputDataReceived += (sender, e) => first.TrySetResult(e.Data);
		_process.BeginOutputReadLine();
		if (!first.Task.Wait(30000) || first.Task.Result?.Contains("Listening") != true)
			throw new InvalidOperationException("The program did not start: " + first.Task.Result);
	}

	public void Dispose()
	{
		_process.Kill();
		_process.Dispose();
	}
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<Server>
{
}

/// <summary>
/// A client on one link: requests are a code and its fields; replies come back with 0x1F shown as |.
/// </summary>
public sealed class Client : IDisposable
{
	private readonly TcpClient _tcp;
	private readonly NetworkStream _stream;

	public Client(Server server, string? password = "admin")
	{
		_tcp = new TcpClient("127.0.0.1", server.Port);
		_stream = _tcp.GetStream();
		_stream.ReadTimeout = 10000;
		if (password != null)
			Assert.Equal("Z", Ask("00" + password));
	}

	public void Send(string code, params object[] fields)
	{
		byte[] line = Encoding.Latin1.GetBytes(code + string.Join("\x1F", fields) + "\r");
		_stream.Write(line);
	}

	/// <summary>
	/// The next reply line, or null once the link is closed.
	/// </summary>
	public string? Line()
	{
		StringBuilder line = new StringBuilder();
		int b;
		while ((b = _stream.ReadByte()) >= 0)
		{
			if (b == '\n' && line.Length > 0 && line[^1] == '\r')
				return line.ToString(0, line.Length - 1).Replace('\x1F', '|');
			line.Append((char)b);
		}
		return line.Length > 0 ? line.ToString() : null;
	}

	public string? Ask(string code, params object[] fields)
	{
		Send(code, fields);
		return Line();
	}

	/// <summary>
	/// The lines of a list, up to its closing Z (or an error).
	/// </summary>
	public List<string> List(string code, params object[] fields)
	{
		Send(code, fields);
		List<string> lines = new List<string>();
		string? line;
		while ((line = Line()) != null && line != "Z" && !line.StartsWith('X'))
			lines.Add(line);
		Assert.Equal("Z", line);
		return lines;
	}

	public void Dispose()
	{
		_tcp.Dispose();
	}
}

/// <summary>
/// A base for test classes: a logged-in client, and names that no other test uses.
/// </summary>
[Collection("server")]
public abstract class ServerTest : IDisposable
{
	protected readonly Server Server;
	protected readonly Client C;
	private static int _unique = Environment.ProcessId * 1000;

	protected ServerTest(Server server)
	{
		Server = server;
		C = new Client(server);
	}

	protected static string Unique(string name)
	{
		return name + Interlocked.Increment(ref _unique);
	}

	/// <summary>
	/// A listening IP (eight hex digits) that no other test uses.
	/// </summary>
	protected static string UniqueIP()
	{
		return (0x0A000000 + (Interlocked.Increment(ref _unique) & 0xFFFFFF)).ToString("X8");
	}

	/// <summary>
	/// A domain's fields (23) with plain values; changes sets fields by their index.
	/// </summary>
	protected static object[] DomainFields(string name, params (int Index, object Value)[] changes)
	{
		object[] fields = { name, @"C:\mail\" + name, 0, 0, "", 0, "", 0, 0, 0, "N", "N", "N", 0, 0, 0, 0, 0, 0, 0, 0, 0 };
		return Change(fields, changes);
	}

	protected int AddDomain(string name, params (int Index, object Value)[] changes)
	{
		return Added(C.Ask("23", DomainFields(name, changes)));
	}

	/// <summary>
	/// Sets a domain (33) to plain values and the changes.
	/// </summary>
	protected void SetDomain(int id, string name, params (int Index, object Value)[] changes)
	{
		Assert.Equal("Z", C.Ask("33", new object[] { id }.Concat(DomainFields(name, changes)).ToArray()));
	}

	/// <summary>
	/// Adds a user (24) with plain values; changes sets fields by their index in the request.
	/// </summary>
	protected int AddUser(int domain, string name, params (int Index, object Value)[] changes)
	{
		object[] fields = { domain, name, "First", "Last", 0, 1000, "N", "N", "N", "N", "N", 0, 0, 0, 0, "N", 0 };
		return Added(C.Ask("24", Change(fields, changes)));
	}

	/// <summary>
	/// A quick command on a link of its own, before login: its reply lines until the link closes.
	/// </summary>
	protected List<string> Quick(string code, params object[] fields)
	{
		using Client quick = new Client(Server, null);
		quick.Send(code, fields);
		List<string> lines = new List<string>();
		for (string? line; (line = quick.Line()) != null;)
			lines.Add(line);
		return lines;
	}

	/// <summary>
	/// Sets system settings (32) by their index in the reply to 11.
	/// </summary>
	protected void SetSettings(params (int Index, object Value)[] changes)
	{
		object[] fields = C.Ask("11")!.Substring(1).Split('|');
		Assert.Equal("Z", C.Ask("32", Change(fields, changes)));
	}

	protected static object[] Change(object[] fields, params (int Index, object Value)[] changes)
	{
		List<object> list = new List<object>(fields);
		foreach ((int index, object value) in changes)
		{
			while (list.Count <= index)
				list.Add("");
			list[index] = value;
		}
		return list.ToArray();
	}

	private static int Added(string? reply)
	{
		Assert.Matches("^Z[0-9]+$", reply);
		return int.Parse(reply!.Substring(1));
	}

	public void Dispose()
	{
		C.Dispose();
	}
}
