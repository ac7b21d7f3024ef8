/*
 * Exercises the block lists over the link: global and per-IP address-range blocks, global and
 * per-IP domain and user blocks, the open-relay list and spam traps. Each test adds entries and
 * checks that a repeat add is refused with X06. It lists them, one + line per entry with '|'
 * between fields, then clears or deletes them. The global tables are shared, so names come from
 * Unique and UniqueIP. Tests that fill the global IP table clear it with 85 first and again when
 * done.
 */
using Xunit;

namespace DataMaxNet.Tests;

public class BlockTests : ServerTest
{
	public BlockTests(Server server) : base(server)
	{
	}

	// Sequence, IP1Lo to IP4Hi, Banned, NoOpenRelayCheck, AllowRelay, LocalOnly, KnownIP, NoAuth, Comment
	private static readonly object[] Block = { 1, 4, 4, 0, 255, 0, 255, 0, 255, "Y", "N", "Y", "N", "N", "N", "bad net" };
	/// <summary>
	/// The listing of Block: its sixteen values after a leading +, the flags as Y or N.
	/// </summary>
	private const string Listed = "+1|4|4|0|255|0|255|0|255|Y|N|Y|N|N|N|bad net";

	[Fact]
	public void GlobalIPBlocksAddListClear()
	{
		Assert.Equal("Z", C.Ask("85"));
		Assert.Equal("Z", C.Ask("25", Block));
		Assert.Equal("X06", C.Ask("25", Block));
		Assert.Equal(new[] { Listed }, C.List("15"));
		Assert.Equal("Z", C.Ask("85"));
		Assert.Empty(C.List("15"));
	}

	[Fact]
	public void PerIPBlocksAddListClear()
	{
		string ip = UniqueIP();
		Assert.Equal("Z", C.Ask("2i", new object[] { ip }.Concat(Block).ToArray()));
		Assert.Equal("X06", C.Ask("2i", new object[] { ip }.Concat(Block).ToArray()));
		Assert.Equal(new[] { Listed }, C.List("1i", ip));
		Assert.Equal("Z", C.Ask("8i", ip));
		Assert.Empty(C.List("1i", ip));
	}

	[Fact]
	public void VerifyingAConnectingIPTakesThePerIPThenTheGlobalBlocksThenKnownIPs()
	{
		string local = UniqueIP(), known = UniqueIP(), other = UniqueIP();
		Assert.Equal("Z", C.Ask("85"));
		// The finally clears the global IP blocks even when an assertion fails, so the block added
		// here cannot match in other tests.
		try
		{
			// The last octet of the connecting IP is IP1; the global block leaves out the 10.x.x.x of UniqueIP.
			Assert.Equal("Z", C.Ask("2i", new object[] { local }.Concat(Block).ToArray()));
			Assert.Equal("Z", C.Ask("25", 1, 5, 5, 0, 255, 0, 255, 0, 9, "N", "Y", "N", "Y", "N", "Y", "global"));
			Assert.Equal("Z", C.Ask("2I", known, 0, "known"));
			// 01020304 ends in 04, so IP1 is 4, inside Block's 4..4 range on the local IP, and
			// Block's flags Y|N|Y|N|N|N come back. 01020305 gives IP1 5, which only the global
			// 5..5 block matches, so N|Y|N|Y|N|Y comes back on either listening IP. IP1 4 on a
			// listening IP with no block matches nothing: X07. The known IP starts with 0A, so IP4
			// is 10, outside the global 0..9 range, and the known-IP entry answers.
			Assert.Equal("ZY|N|Y|N|N|N", C.Ask("VB", 0, "01020304", local));
			Assert.Equal("ZN|Y|N|Y|N|Y", C.Ask("VB", 0, "01020305", local));
			Assert.Equal("ZN|Y|N|Y|N|Y", C.Ask("VB", 0, "01020305", other));
			Assert.Equal("X07", C.Ask("VB", 0, "01020304", other));
			Assert.Equal("ZN|Y|Y|N|Y|Y", C.Ask("VB", 0, known, other));
		}
		finally
		{
			Assert.Equal("Z", C.Ask("85"));
		}
	}

	[Fact]
	public void GlobalDomainAndUserBlocksAddListDelete()
	{
		string domain = Unique("spam") + ".test", user = Unique("bad") + "@x.test";
		Assert.Equal("Z", C.Ask("2G", domain));
		// A repeat add that differs only in case is still refused, and deletes below match names
		// regardless of case.
		Assert.Equal("X06", C.Ask("2G", domain.ToUpper()));
		Assert.Contains("+" + domain, C.List("1G"));
		Assert.Equal("Z", C.Ask("4G", domain));
		Assert.DoesNotContain("+" + domain, C.List("1G"));
		Assert.Equal("Z", C.Ask("2u", user));
		Assert.Contains("+" + user, C.List("1u"));
		Assert.Equal("Z", C.Ask("4u", user.ToUpper()));
		Assert.DoesNotContain("+" + user, C.List("1u"));
	}

	[Fact]
	public void PerIPDomainAndUserBlocksAddListDelete()
	{
		string ip = UniqueIP();
		Assert.Equal("Z", C.Ask("2I", ip, 0, "mail.test"));
		Assert.Equal("Z", C.Ask("2D", ip, "spam.test"));
		Assert.Equal("X06", C.Ask("2D", ip, "SPAM.test"));
		// Only a listening IP takes blocks.
		Assert.Equal("X06", C.Ask("2D", UniqueIP(), "spam.test"));
		Assert.Equal(new[] { "+spam.test" }, C.List("1D", ip));
		Assert.Equal("Z", C.Ask("4D", ip, "Spam.Test"));
		Assert.Empty(C.List("1D", ip));
		Assert.Equal("Z", C.Ask("2U", ip, "bad@x.test"));
		Assert.Equal("X06", C.Ask("2U", UniqueIP(), "bad@x.test"));
		Assert.Equal(new[] { "+bad@x.test" }, C.List("1U", ip));
		Assert.Equal("Z", C.Ask("4U", ip, "bad@x.test"));
		Assert.Empty(C.List("1U", ip));
	}

	[Fact]
	public void OpenRelayListAddListClear()
	{
		Assert.Equal("Z", C.Ask("86"));
		Assert.Equal("Z", C.Ask("26", "relays.test"));
		Assert.Equal("Z", C.Ask("26", "more.test"));
		Assert.Equal(new[] { "+more.test", "+relays.test" }, C.List("16").Order());
		Assert.Equal("Z", C.Ask("86"));
		Assert.Empty(C.List("16"));
	}

	[Fact]
	public void SpamTrapsAddListDelete()
	{
		string trap = Unique("trap") + "@x.test";
		Assert.Equal("Z", C.Ask("27", trap));
		Assert.Equal("X06", C.Ask("27", trap.ToUpper()));
		Assert.Contains("+" + trap, C.List("17"));
		Assert.Equal("Z", C.Ask("47", trap));
		Assert.DoesNotContain("+" + trap, C.List("17"));
	}
}
