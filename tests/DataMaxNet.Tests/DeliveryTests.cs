/*
 * Drives the delivery lookups against domains and users that each test creates under unique names.
 * mT gives a recipient's status, mF a sender's, and 0r expands a recipient into one + line per
 * delivery target followed by Z. The targets include forwards, catch-alls, auto-replies and
 * monitors. The one test that changes server settings restores them in a finally block.
 */
using Xunit;

namespace DataMaxNet.Tests;

public class DeliveryTests : ServerTest
{
	public DeliveryTests(Server server) : base(server)
	{
	}

	/// <summary>
	/// The mailbox path that a local reply is expected to carry.
	/// </summary>
	private static string Path(string domain, string user)
	{
		return $@"C:\mail\{domain}\{user}";
	}

	[Fact]
	public void MailToStatusOfALocalRecipient()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), bob = AddUser(domain, "bob");
		AddUser(domain, "fax", (4, 2));
		// The alias robert resolves to bob's reply, as do upper-case names and, with an empty
		// domain name, the domain's ID.
		Assert.Equal("Z", C.Ask("2A", bob, "robert@" + name));
		string local = $"L1000|{Path(name, "bob")}|N";
		Assert.Equal(local, C.Ask("mT", "bob", name, 0));
		Assert.Equal(local, C.Ask("mT", "robert", name, 0));
		Assert.Equal(local, C.Ask("mT", "BOB", name.ToUpper(), 0));
		Assert.Equal(local, C.Ask("mT", "bob", "", domain));
		// fax, made with (4, 2), answers S instead of a local line; an unknown user answers D and
		// an unknown domain U.
		Assert.Equal("S", C.Ask("mT", "fax", name, 0));
		Assert.Equal("D", C.Ask("mT", "nobody", name, 0));
		Assert.Equal("U", C.Ask("mT", "bob", Unique("none") + ".test", 0));
	}

	[Fact]
	public void MailToStatusByDomainTypeCatchAllAndDisabled()
	{
		string etrn = Unique("etrn") + ".test", relay = Unique("relay") + ".test", backup = Unique("backup") + ".test";
		string cluster = Unique("cluster") + ".test", catchAll = Unique("catch") + ".test", off = Unique("off") + ".test";
		AddDomain(etrn, (3, 2), (4, "etrn.example"));
		AddDomain(relay, (3, 3), (4, "relay.example"));
		AddDomain(backup, (3, 4));
		AddDomain(cluster, (3, 1));
		int domain = AddDomain(catchAll);
		// Setting (15, all's ID) on the domain makes the unknown user x below get all's local
		// line.
		SetDomain(domain, catchAll, (15, AddUser(domain, "all")));
		AddUser(AddDomain(off, (10, "Y")), "bob");
		// The domains differ only in their AddDomain pairs: (3, 2) answers E with its host, (3, 3)
		// F, (3, 4) a local line with no user or path, and (3, 1) C. (10, "Y") turns bob's local
		// reply into d.
		Assert.Equal("Eetrn.example|N", C.Ask("mT", "x", etrn, 0));
		Assert.Equal("FN", C.Ask("mT", "x", relay, 0));
		Assert.Equal("L0|||N", C.Ask("mT", "x", backup, 0));
		Assert.Equal("C", C.Ask("mT", "x", cluster, 0));
		Assert.Equal($"L1000|{Path(catchAll, "all")}|N", C.Ask("mT", "x", catchAll, 0));
		Assert.Equal("d", C.Ask("mT", "bob", off, 0));
	}

	[Fact]
	public void MailFromStatusOfALocalSender()
	{
		string name = Unique("dom") + ".test", limited = Unique("limited") + ".test", ip = UniqueIP();
		int domain = AddDomain(name), bob = AddUser(domain, "bob");
		AddUser(domain, "held", (4, 1));
		Assert.Equal("U", C.Ask("mF", "", ip, "0A000001"));
		Assert.Equal("XXXMissing the @ from the e-mail", C.Ask("mF", "bob", ip, "0A000001"));
		Assert.Equal("U", C.Ask("mF", "bob@" + Unique("none") + ".test", ip, "0A000001"));
		Assert.Equal($"L{bob}|2000000000|2000000000|Y|0|N", C.Ask("mF", "bob@" + name, ip, "0A000001"));
		Assert.Equal("A", C.Ask("mF", "held@" + name, ip, "0A000001"));
		Assert.Equal("D", C.Ask("mF", "nobody@" + name, ip, "0A000001"));

		// The domain's send limits of two messages and 5000 bytes a day.
		int limits = AddDomain(limited, (8, 2), (9, 5000)), sue = AddUser(limits, "sue"), ben = AddUser(limits, "ben");
		Assert.Equal($"L{sue}|2|5000|Y|0|N", C.Ask("mF", "sue@" + limited, ip, "0A000001"));
		// Sends of 1200 and 1300 use both messages and 2500 of the 5000 bytes, so the reply shows
		// 0 and 2500 left. A third send, even of 0 bytes, gives O, as does ben's one 6000-byte
		// send.
		C.Send("uL", sue, 1, 1200, 50);
		C.Send("uL", sue, 1, 1300, 50);
		Assert.Equal($"L{sue}|0|2500|Y|0|N", C.Ask("mF", "sue@" + limited, ip, "0A000001"));
		C.Send("uL", sue, 1, 0, 50);
		Assert.Equal("O", C.Ask("mF", "sue@" + limited, ip, "0A000001"));
		C.Send("uL", ben, 1, 6000, 50);
		Assert.Equal("O", C.Ask("mF", "ben@" + limited, ip, "0A000001"));
	}

	[Fact]
	public void MailFromStatusOfBlockedSmartHostedAndOtherDomains()
	{
		string name = Unique("dom") + ".test", ip = UniqueIP();
		AddUser(AddDomain(name), "bob");
		Assert.Equal("Z", C.Ask("2I", ip, 0, "mail.test"));
		// Each block is removed before the next is added, so only one applies at a time: domain
		// blocks, per-IP or global, answer B; user blocks answer A.
		Assert.Equal("Z", C.Ask("2D", ip, name));
		Assert.Equal("B", C.Ask("mF", "bob@" + name, ip, "0A000001"));
		Assert.Equal("Z", C.Ask("4D", ip, name));
		Assert.Equal("Z", C.Ask("2G", name));
		Assert.Equal("B", C.Ask("mF", "bob@" + name, ip, "0A000001"));
		Assert.Equal("Z", C.Ask("4G", name));
		Assert.Equal("Z", C.Ask("2U", ip, "bob@" + name));
		Assert.Equal("A", C.Ask("mF", "bob@" + name, ip, "0A000001"));
		Assert.Equal("Z", C.Ask("4U", ip, "bob@" + name));
		Assert.Equal("Z", C.Ask("2u", "bob@" + name));
		Assert.Equal("A", C.Ask("mF", "bob@" + name, ip, "0A000001"));
		Assert.Equal("Z", C.Ask("4u", "bob@" + name));

		string smart = Unique("smart") + ".test", off = Unique("off") + ".test", etrn = Unique("etrn") + ".test";
		string relay = Unique("relay") + ".test", backup = Unique("backup") + ".test";
		AddUser(AddDomain(smart, (5, 2), (6, "smart.example"), (10, "Y")), "bob");
		AddUser(AddDomain(off, (10, "Y")), "bob");
		AddDomain(etrn, (3, 2));
		AddDomain(relay, (3, 3));
		AddDomain(backup, (3, 4));
		// The smart domain also has (10, "Y"), the pair that makes off answer d, yet it answers S
		// with its host.
		Assert.Equal("Ssmart.example|N", C.Ask("mF", "bob@" + smart, ip, "0A000001"));
		Assert.Equal("d", C.Ask("mF", "bob@" + off, ip, "0A000001"));
		// An address at the (3, 2) domain passes with user 0 and the unlimited 2000000000 figures,
		// while the (3, 3) and (3, 4) domains answer F|N.
		Assert.Equal("L0|2000000000|2000000000|Y|0|N", C.Ask("mF", "x@" + etrn, ip, "0A000001"));
		Assert.Equal("F|N", C.Ask("mF", "x@" + relay, ip, "0A000001"));
		Assert.Equal("F|N", C.Ask("mF", "x@" + backup, ip, "0A000001"));
	}

	[Fact]
	public void PopBeforeSendWaivesAuthenticationForTheSameIPOnly()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), bob = AddUser(domain, "bob"), boss = AddUser(domain, "boss", (9, "Y"));
		Assert.Equal("Z", C.Ask("04", bob, "pw"));
		Assert.Equal("Z", C.Ask("04", boss, "pw"));
		Assert.StartsWith("Y", C.Ask("pA", "bob", name, 0, "pw", "", "pop.test", "0A0000AA"));
		Assert.StartsWith("Y", C.Ask("pA", "boss", name, 0, "pw", "", "pop.test", "0A0000AA"));
		try
		{
			// With these settings, bob's fourth field turns N only when he sends from 0A0000AA,
			// the IP he logged in from with pA. From 0A0000BB it stays Y, and boss, made with (9,
			// "Y"), keeps Y.
			SetSettings((7, "Y"), (11, 10));
			Assert.Equal($"L{bob}|2000000000|2000000000|N|0|N", C.Ask("mF", "bob@" + name, "0A000001", "0A0000AA"));
			Assert.Equal($"L{bob}|2000000000|2000000000|Y|0|N", C.Ask("mF", "bob@" + name, "0A000001", "0A0000BB"));
			Assert.Equal($"L{boss}|2000000000|2000000000|Y|0|N", C.Ask("mF", "boss@" + name, "0A000001", "0A0000AA"));
		}
		finally
		{
			SetSettings((7, "N"), (11, 0));
		}
	}

	[Fact]
	public void QuickRecipientFindsTheUserAndItsAutoReply()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), bob = AddUser(domain, "bob");
		int carol = AddUser(domain, "carol", (17, "Y"), (18, "Carol"), (19, "carol@x.test"), (20, "Away"), (21, "Back soon"));
		// The user is found by name, by domain ID with an empty name, or in upper case.
		Assert.Equal(new[] { $"+L{bob}|{Path(name, "bob")}|1000|N|0|N|{name}", "Z" }, Quick("0r", "admin", "bob", name, 0, ""));
		Assert.Equal(new[] { $"+L{bob}|{Path(name, "bob")}|1000|N|0|N|{name}", "Z" }, Quick("0r", "admin", "bob", "", domain, ""));
		Assert.Equal(new[] { $"+L{bob}|{Path(name, "bob")}|1000|N|0|N|{name}", "Z" }, Quick("0r", "admin", "BOB", name.ToUpper(), 0, ""));
		// carol's pairs 18 to 21 come back in an A line before her local line.
		Assert.Equal(new[] { "+ACarol|carol@x.test|Away|Back soon", $"+L{carol}|{Path(name, "carol")}|1000|N|0|N|{name}", "Z" },
			Quick("0r", "admin", "carol", name, 0, ""));
		Assert.Equal(new[] { "X07" }, Quick("0r", "admin", "nobody", name, 0, ""));
		// An over-limit notice at 80% of 100000 KB.
		string big = Unique("big") + ".test";
		// 100000 KB is 100000 × 1024 = 102400000 bytes, and 80% of that, set by (17, 80), is the
		// 81920000 in the reply, with the Y flag.
		int huge = AddUser(AddDomain(big, (16, 2), (17, 80)), "huge", (5, 100000));
		Assert.Equal(new[] { $"+L{huge}|{Path(big, "huge")}|100000|Y|81920000|N|{big}", "Z" }, Quick("0r", "admin", "huge", big, 0, ""));
		// An unknown domain answers +Q. A wrong password answers X02 with no Z, and the @abcdefgh
		// prefix is echoed in front of that reply.
		Assert.Equal(new[] { "+Q", "Z" }, Quick("0r", "admin", "bob", Unique("none") + ".test", 0, ""));
		Assert.Equal(new[] { "X02" }, Quick("0r", "wrong", "bob", name, 0, ""));
		Assert.Equal(new[] { "@abcdefghX02" }, Quick("@abcdefgh0r", "wrong", "bob", name, 0, ""));
	}

	[Fact]
	public void QuickRecipientFollowsForwardsCatchAllAndMonitors()
	{
		string name = Unique("dom") + ".test", etrn = Unique("etrn") + ".test", sender = Unique("sender") + ".test";
		int domain = AddDomain(name), monitor = AddUser(domain, "monitor"), carol = AddUser(domain, "carol");
		int all = AddUser(domain, "all"), bob = AddUser(domain, "bob", (7, "Y"), (8, "Y"));
		SetDomain(domain, name, (15, all), (21, monitor));
		AddDomain(etrn, (3, 2), (4, "etrn.example"));
		int watcher = AddUser(AddDomain(sender), "watcher");
		// The 73 reply has one leading character before the domain ID, which Substring(1) strips
		// for SetDomain.
		SetDomain(int.Parse(C.Ask("73", sender)!.Substring(1)), sender, (21, watcher));
		// The forwards cover a local user in upper case, an unknown local user that falls to the
		// catch-all, a remote address (+F) and an address at the (3, 2) domain (+e host|address).
		foreach (string forward in new[] { "CAROL@" + name.ToUpper(), "nobody@" + name, "x@remote.test", "y@" + etrn })
			Assert.Equal("Z", C.Ask("2F", bob, forward));

		// bob discards his own copy; the catch-all takes the unknown local forward; the sender's
		// domain monitor comes first. The forwards come in no set order.
		List<string> lines = Quick("0r", "admin", "bob", name, 0, sender);
		// The sender domain's monitor, set by its pair 21, leads; monitor appears among the rest
		// through the same pair on name.
		Assert.Equal($"+L{watcher}|{Path(sender, "watcher")}|1000|N|0|N|{sender}", lines[0]);
		Assert.Equal(new[] {
			"+Fx@remote.test",
			$"+L{all}|{Path(name, "all")}|1000|N|0|N|{name}",
			$"+L{carol}|{Path(name, "carol")}|1000|N|0|N|{name}",
			$"+L{monitor}|{Path(name, "monitor")}|1000|N|0|N|{name}",
			$"+eetrn.example|y@{etrn}",
			"Z" }.Order(), lines.Skip(1).Order());
	}

	[Fact]
	public void QuickRecipientOfDomainTypes()
	{
		string etrn = Unique("etrn") + ".test", relay = Unique("relay") + ".test", backup = Unique("backup") + ".test";
		string cluster = Unique("cluster") + ".test";
		AddDomain(etrn, (3, 2), (4, "etrn.example"));
		AddDomain(relay, (3, 3), (4, "relay.example"));
		AddDomain(backup, (3, 4), (19, 7));
		string monitored = Unique("backup") + ".test", watchers = Unique("dom") + ".test";
		int watcher = AddUser(AddDomain(watchers), "watcher");
		AddDomain(monitored, (3, 4), (19, 5), (21, watcher));
		AddDomain(cluster, (3, 1));
		Assert.Equal(new[] { "+Eetrn.example", "Z" }, Quick("0r", "admin", "x", etrn, 0, ""));
		Assert.Equal(new[] { "+Drelay.example", "Z" }, Quick("0r", "admin", "x", relay, 0, ""));
		// A backup domain's B line carries its pair 19 after the name: 7 here, and 5 for the
		// monitored domain, whose watcher from pair 21 comes first.
		Assert.Equal(new[] { $"+B{backup}|7", "Z" }, Quick("0r", "admin", "x", backup, 0, ""));
		Assert.Equal(new[] { $"+L{watcher}|{Path(watchers, "watcher")}|1000|N|0|N|{watchers}", $"+B{monitored}|5", "Z" },
			Quick("0r", "admin", "x", monitored, 0, ""));
		Assert.Equal(new[] { "+C", "Z" }, Quick("0r", "admin", "x", cluster, 0, ""));
	}
}
