/*
 * Checks the session protocol against the running server, comparing whole reply lines; each test
 * uses the logged-in client from ServerTest or opens its own link without login.
 */
using Xunit;

namespace DataMaxNet.Tests;

public class SessionTests : ServerTest
{
	public SessionTests(Server server) : base(server)
	{
	}

	[Fact]
	public void LoginAnswersSettingsPingTagsAndQuit()
	{
		Assert.StartsWith("Y", C.Ask("11"));
		// No line is read for it: the next Ask getting ping shows it answered nothing.
		C.Send("()");
		Assert.Equal("ping", C.Ask("?ping"));
		// The eight-character tag comes back in front of the reply.
		Assert.StartsWith("@ABCDEFGHY", C.Ask("@ABCDEFGH11"));
		Assert.Equal("Z", C.Ask("GC"));
		Assert.Equal("Z", C.Ask("0Q"));
		// Null: the link closed after the quit's Z.
		Assert.Null(C.Line());
	}

	[Fact]
	public void WrongPasswordClosesTheLink()
	{
		using Client other = new Client(Server, null);
		Assert.Equal("X02", other.Ask("00wrong"));
		Assert.Null(other.Line());
		// A tagged reply comes whole before the close.
		Assert.Equal(new[] { "@abcdefghX02" }, Quick("@abcdefgh00wrong"));
	}

	[Fact]
	public void OnlyLoginQuitAndQuickCommandsRunBeforeLogin()
	{
		using Client other = new Client(Server, null);
		Assert.Equal("X01", other.Ask("11"));
		Assert.Equal("X01", other.Ask("zz"));
		Assert.Equal("Z", other.Ask("0Q"));
	}

	[Fact]
	public void RequestsQueuedBehindACommandAreAllAnswered()
	{
		// 11 runs on the database; the ping and the quit, sent with it, wait behind it.
		C.Send("11\r?ping\r0Q");
		Assert.StartsWith("Y", C.Line());
		Assert.Equal("ping", C.Line());
		Assert.Equal("Z", C.Line());
	}
}
