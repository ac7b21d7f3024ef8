using Xunit;

namespace DataMaxNet.Tests;

public class DomainTests : ServerTest
{
	public DomainTests(Server server) : base(server)
	{
	}

	[Fact]
	public void DomainsAddGetFindListSetDelete()
	{
		string name = Unique("dom") + ".test";
		int id = AddDomain(name);
		Assert.Equal("X06", C.Ask("23", DomainFields(name)));
		Assert.Equal("X06", C.Ask("23", DomainFields(name.ToUpper())));
		string record = $@"{id}|{name}|C:\mail\{name}|0|0||0||0|0|0|N|N|N|0|0|0|0|0|0||0|0|0||N";
		Assert.Equal("Y" + record, C.Ask("63", id));
		Assert.Equal("Z", C.Line());
		Assert.Equal($"Z{id}", C.Ask("73", name));
		Assert.Equal($"Z{id}", C.Ask("73", name.ToUpper()));
		Assert.Contains("+" + record, C.List("13"));

		// The catch-all and monitor users come back as user@domain.
		int user = AddUser(id, "bob");
		SetDomain(id, name, (1, "/mail/new"), (2, 5), (15, user), (21, user));
		string changed = $"{id}|{name}|/mail/new|5|0||0||0|0|0|N|N|N|0|0|{user}|0|0|0|bob@{name}|0|0|{user}|bob@{name}|N";
		Assert.Equal("Y" + changed, C.Ask("63", id));
		Assert.Equal("Z", C.Line());
		Assert.Contains("+" + changed, C.List("13"));

		Assert.Equal("Z", C.Ask("43", id, 0));
		Assert.Equal("X07", C.Ask("63", id));
		Assert.Equal("X07", C.Ask("73", name));
	}

	[Fact]
	public void DomainAliasesAddListGetDelete()
	{
		string name = Unique("dom") + ".test", alias = Unique("alias") + ".test";
		int id = AddDomain(name);
		Assert.Equal("Z", C.Ask("2d", id, alias));
		Assert.Equal("X06", C.Ask("2d", id, alias));
		Assert.Equal("X06", C.Ask("2d", id, name));
		Assert.Equal(new[] { "+" + alias }, C.List("1d", id));
		Assert.Equal($"+{id}", C.Ask("6d", alias));
		Assert.Equal("Z", C.Line());
		Assert.Equal("Z", C.Ask("4d", alias));
		Assert.Equal("X07", C.Ask("6d", alias));
		Assert.Empty(C.List("1d", id));
	}

	[Fact]
	public void AdminListsSetAndGet()
	{
		int user = AddUser(AddDomain(Unique("dom") + ".test"), "admin");
		Assert.Equal("Z", C.Ask("3a", user, 7, 9));
		Assert.Equal("Y7|9", C.Ask("6a", user));
		Assert.Equal("Z", C.Ask("3a", user));
		Assert.Equal("Y", C.Ask("6a", user));
	}

	[Fact]
	public void ListeningIPsAddListGetSetDelete()
	{
		string name = Unique("dom") + ".test", ip = UniqueIP();
		int id = AddDomain(name);
		Assert.Equal("Z", C.Ask("2I", ip, id, "mail.test"));
		Assert.Equal("X06", C.Ask("2I", ip, id, "again"));
		Assert.Contains($"+{ip}|{id}|mail.test|{name}", C.List("1I"));
		Assert.Equal($"+{ip}|{id}|mail.test", C.Ask("6I", ip));
		Assert.Equal("Z", C.Line());
		Assert.Equal("Z", C.Ask("3I", ip, 0, "other"));
		Assert.Equal($"+{ip}|0|other", C.Ask("6I", ip));
		Assert.Equal("Z", C.Line());
		Assert.Equal("Z", C.Ask("4I", ip));
		Assert.Equal("X07", C.Ask("6I", ip));
	}

	[Fact]
	public void ServicePortsAddListGetSetDeleteAndFindByService()
	{
		string ip = UniqueIP();
		int id = AddDomain(Unique("dom") + ".test");
		Assert.Equal("Z", C.Ask("2I", ip, id, "mail.test"));
		Assert.Equal("Z", C.Ask("2S", ip, 1, 110, 1, 10, 1));
		Assert.Equal("Z", C.Ask("2S", ip, 2, 25, 1, 10, 1));
		Assert.Equal("Z", C.Ask("2S", ip, 3, 143, 1, 10, 1));
		Assert.Equal("X06", C.Ask("2S", ip, 1, 110, 1, 10, 1));
		Assert.Equal(3, C.List("1S", ip).Count);
		Assert.Equal("Z", C.Ask("3S", ip, 1, 110, 5, 50, 2));
		Assert.Equal($"+{ip}|1|110|5|50|2", C.Ask("6S", ip, 1, 110));
		Assert.Equal("Z", C.Line());
		Assert.Equal(new[] { $"+110|{id}|mail.test|5|50|2" }, C.List("G1", ip));
		Assert.Equal(new[] { $"+143|{id}|mail.test|1|10|1" }, C.List("G2", ip));
		Assert.Equal(new[] { $"+25|{id}|mail.test|1|10|1" }, C.List("G3", ip));
		Assert.Equal("Z", C.Ask("4S", ip, 1, 110));
		Assert.Equal("X07", C.Ask("6S", ip, 1, 110));
		Assert.Empty(C.List("G1", ip));
	}

	[Fact]
	public void EtrnDomainFoundByNameOrAlias()
	{
		string name = Unique("etrn") + ".test", alias = Unique("alias") + ".test", plain = Unique("dom") + ".test";
		int id = AddDomain(name, (3, 2), (4, "etrn.example"));
		AddDomain(plain);
		Assert.Equal("Z", C.Ask("2d", id, alias));
		Assert.Equal("Yetrn.example", C.Ask("eD", name));
		Assert.Equal("Yetrn.example", C.Ask("eD", alias));
		Assert.Equal("X07", C.Ask("eD", plain));
	}

	[Fact]
	public void ClusterOfADomainListsItsIPs()
	{
		string name = Unique("dom") + ".test", ip = UniqueIP();
		Assert.Equal("Z", C.Ask("2I", ip, AddDomain(name), "mail.test"));
		Assert.Matches($@"^\+[^|]*\|{ip}$", Assert.Single(C.List("rQ", name)));
		Assert.Empty(C.List("rQ", Unique("none") + ".test"));
	}
}
