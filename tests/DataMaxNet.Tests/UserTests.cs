using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DataMaxNet.Tests;

public class UserTests : ServerTest
{
	public UserTests(Server server) : base(server)
	{
	}

	[Fact]
	public void UsersAddGetFindListSetDelete()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name);
		int id = AddUser(domain, "bob");
		Assert.Equal("X06", C.Ask("24", domain, "bob", "", "", 0, 0, "N", "N", "N", "N", "N", 0, 0, 0, 0, "N", 0));
		string record = $"{id}|bob|First|Last|0|1000|N|N|N|N|N|0|0|0|0|00000000|0|0|0|0|N|0|N|||||N";
		Assert.Equal("Y" + record, C.Ask("64", id));
		Assert.Equal("@tg000064Y" + record, C.Ask("@tg00006464", id));
		Assert.Equal("+" + record, C.Ask("74", name, "bob"));
		Assert.Equal("X07", C.Ask("74", name, "nobody"));
		Assert.Equal(new[] { "+" + record }, C.List("14", domain));

		Assert.Equal("Z", C.Ask("34", id, "robert", "Rob", "", 2, 50, "N", "Y", "N", "N", "Y", 3, 4, 0, 0, "N", 9,
			"Y", "Rob", "rob@x.test", "Away", "Back soon"));
		Assert.Equal($"Y{id}|robert|Rob||2|50|N|Y|N|N|Y|3|4|0|0|00000000|0|0|0|0|N|9|Y|Rob|rob@x.test|Away|Back soon|N",
			C.Ask("64", id));
		// A name that another user of the domain holds is refused.
		int other = AddUser(domain, "bob");
		Assert.Equal("X05", C.Ask("34", other, "robert", "", "", 0, 0, "N", "N", "N", "N", "N", 0, 0, 0, 0, "N", 0));
		Assert.Equal("Z", C.Ask("44", other, 0));

		Assert.Equal("Z", C.Ask("44", id, 0));
		Assert.Equal("X07", C.Ask("64", id));
		Assert.Empty(C.List("14", domain));
	}

	[Fact]
	public void UserAliasesAddListGetDeleteClear()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), id = AddUser(domain, "bob");
		Assert.Equal("Z", C.Ask("2A", id, "robert@" + name));
		Assert.Equal("X06", C.Ask("2A", id, "ROBERT@" + name));
		Assert.Equal("X06", C.Ask("2A", id, "bob@" + name));
		Assert.Equal("X07", C.Ask("2A", id, "rob@" + Unique("none") + ".test"));
		Assert.Equal("XXXIllegal e-mail address", C.Ask("2A", id, "robert"));
		// A user name may not be an alias of its domain.
		Assert.Equal("X06", C.Ask("24", domain, "robert", "", "", 0, 0, "N", "N", "N", "N", "N", 0, 0, 0, 0, "N", 0));
		Assert.Equal(new[] { $"+robert@{name}" }, C.List("1A", id));
		Assert.Equal($"+robert|{id}", C.Ask("6A", domain, "robert"));
		Assert.Equal("Z", C.Ask("4A", domain, "robert"));
		Assert.Equal("X07", C.Ask("6A", domain, "robert"));
		Assert.Equal("Z", C.Ask("2A", id, "rob@" + name));
		Assert.Equal("Z", C.Ask("8A", id));
		Assert.Empty(C.List("1A", id));
	}

	[Fact]
	public void ForwardsAddListClear()
	{
		int id = AddUser(AddDomain(Unique("dom") + ".test"), "bob");
		Assert.Equal("Z", C.Ask("2F", id, "bob@elsewhere.test"));
		Assert.Equal("X06", C.Ask("2F", id, "BOB@elsewhere.test"));
		Assert.Equal(new[] { "+bob@elsewhere.test" }, C.List("1F", id));
		Assert.Equal("Z", C.Ask("8F", id));
		Assert.Empty(C.List("1F", id));
	}

	[Fact]
	public void VrfyFindsAUserByDomainNameOrID()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name);
		AddUser(domain, "bob");
		Assert.Equal($"YFirst Last|bob@{name}", C.Ask("vF", "bob", name, 0));
		Assert.Equal($"YFirst Last|bob@{name}", C.Ask("vF", "bob", "", domain));
		Assert.Equal($"YFirst Last|BOB@{name}", C.Ask("vF", "BOB", name.ToUpper(), 0));
		Assert.Equal("U", C.Ask("vF", "nobody", name, 0));
		Assert.Equal("U", C.Ask("vF", "bob", Unique("none") + ".test", 0));
	}

	[Fact]
	public void DuplicateAddressCheckIsAQuickCommand()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), bob = AddUser(domain, "bob");
		AddUser(domain, "carol");
		Assert.Equal("Z", C.Ask("2A", bob, "robert@" + name));
		Assert.Equal(new[] { $"Y{bob}" }, Quick("ca", "admin", "bob@" + name, "robert@" + name));
		Assert.Equal(new[] { "X06" }, Quick("ca", "admin", "bob@" + name, "carol@" + name));
		Assert.Equal(new[] { "X03" }, Quick("ca", "admin", "bob@" + name, "nobody@" + name));
		Assert.Equal(new[] { "X02" }, Quick("ca", "wrong", "bob@" + name, "bob@" + name));
		Assert.Equal(new[] { "@abcdefghX03" }, Quick("@abcdefghca", "admin", "bob@" + name, "nobody@" + name));
	}

	[Fact]
	public void AuthenticationTakesBothPasswordFormsAndApop()
	{
		string name = Unique("dom") + ".test";
		int domain = AddDomain(name), id = AddUser(domain, "bob");
		Assert.Equal("Z", C.Ask("2A", id, "robert@" + name));
		string found = $@"Y{id}|C:\mail\{name}\bob";
		try
		{
			foreach (string clearText in new[] { "N", "Y" })
			{
				SetSettings((46, clearText));
				Assert.Equal("Z", C.Ask("04", id, "s3cret"));
				Assert.Equal(found, C.Ask("pA", "bob", name, 0, "s3cret", "", "pop.test", "0A000001"));
				Assert.Equal(found, C.Ask("pI", "robert", "", domain, "s3cret", "", "imap.test", "0A000001"));
				Assert.Equal(found, C.Ask("pS", "bob", name, 0, "s3cret"));
				string apop = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("<1.2@pop.test>s3cret"))).ToLower();
				Assert.Equal(found, C.Ask("pA", "bob", name, 0, apop, "<1.2@pop.test>", "pop.test", "0A000001"));
				Assert.Equal("X02", C.Ask("pA", "bob", name, 0, "s3creT", "", "pop.test", "0A000001"));
			}
		}
		finally
		{
			SetSettings((46, "N"));
		}
		// Stored XORed, only a password's first 16 characters count.
		Assert.Equal("Z", C.Ask("04", id, "s3cret-of-twenty-chr"));
		Assert.Equal(found, C.Ask("pS", "BOB", name.ToUpper(), 0, "s3cret-of-twenty-chr"));
		Assert.Equal("X10", C.Ask("pS", "nobody", name, 0, "s3cret"));
		Assert.Equal("X09", C.Ask("pS", "bob", Unique("none") + ".test", 0, "s3cret"));
		// A client that a POP or IMAP service reports is kept for POP before send.
		Assert.Contains("|0A000001|", C.Ask("64", id));
		// IMAP refuses a blank password before any database work.
		Assert.Equal("XXXBlank field: 3", C.Ask("pI", "bob", name, 0, "", "", "imap.test", "0A000001"));
		Assert.Equal("next", C.Ask("?next"));
	}

	[Fact]
	public void SendLimitsCountTodaysMessagesAndMarkTheWarning()
	{
		string name = Unique("dom") + ".test";
		int id = AddUser(AddDomain(name), "bob");
		C.Send("uL", id, 2, 300, 150);
		C.Send("uL", id, 1, 100, 100);
		Assert.Equal("sync", C.Ask("?sync"));
		string today = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400).ToString();
		Assert.Contains($"|{today}|3|400|", C.Ask("64", id));

		// The warning flag is the last field of the recipient's line.
		Assert.EndsWith("|N|" + name, Quick("0r", "admin", "bob", name, 0, "")[0]);
		Assert.Empty(Quick("sL", "admin", id));
		Assert.EndsWith("|Y|" + name, Quick("0r", "admin", "bob", name, 0, "")[0]);
	}

	[Fact]
	public void MailboxLocks()
	{
		string name = Unique("dom") + ".test";
		int id = AddUser(AddDomain(name), "bob");
		Assert.Equal("Z", C.Ask("lM", id));
		Assert.Equal("X08", C.Ask("lM", id));
		Assert.Equal("X08", C.Ask("lB", id, 0, "INBOX"));
		Assert.Equal("X08", C.Ask("uB", id, 0, "N", "INBOX"));
		Assert.Equal("Z", C.Ask("uM", id));
		Assert.Equal("Z", C.Ask("lB", id, 0, "INBOX"));
		Assert.Equal("Z", C.Ask("lM", id));
		Assert.Equal("Z", C.Ask("u%", id));
		Assert.Equal("Z", C.Ask("lM", id));

		// Clearing the user unlocks it and clears its over-limit warning.
		Quick("sL", "admin", id);
		C.Send("cU", id, "Y", "INBOX", 0);
		Assert.Equal("Z", C.Ask("lB", id, 0, "INBOX"));
		Assert.EndsWith("|N|" + name, Quick("0r", "admin", "bob", name, 0, "")[0]);
		Quick("sL", "admin", id);
		Assert.Equal("Z", C.Ask("uB", id, 0, "Y", "INBOX"));
		Assert.EndsWith("|N|" + name, Quick("0r", "admin", "bob", name, 0, "")[0]);
	}
}
