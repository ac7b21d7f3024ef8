using Xunit;

namespace DataMaxNet.Tests;

public class RuleTests : ServerTest
{
	public RuleTests(Server server) : base(server)
	{
	}

	[Fact]
	public void SystemRulesAddListClearWithTheirTestsAndActions()
	{
		Assert.Equal("Z", C.Ask("8$"));
		Assert.Equal("Z", C.Ask("2$", "Spam", 10, "Y", 5, "X-Spam", 1, "yes", 0, 3, "junk", "r@x.test", "R", "Re", 0));
		Assert.Equal("Z", C.Ask("2$", "Off", 20, 0, 0));
		// A test item past a tinyint is refused.
		Assert.Equal("X05", C.Ask("2$", "Big", 30, "Y", 300, "X-Big", 1, "v", 0, 0));
		Assert.Equal(new[] { "+Off|20|N|0|0", "+Spam|10|Y|5|X-Spam|1|yes|0|3|junk|r@x.test|R|Re|0" }, C.List("1$").Order());
		Assert.Equal("X05", C.Ask("2$", "Again", 20, "Y", 0, 0));
		Assert.Equal("Z", C.Ask("8$"));
		Assert.Empty(C.List("1$"));
		// The rule's tests and actions went with it.
		Assert.Equal("Z", C.Ask("2$", "Spam", 10, "Y", 0, 0));
		Assert.Equal(new[] { "+Spam|10|Y|0|0" }, C.List("1$"));
		Assert.Equal("Z", C.Ask("8$"));
	}

	[Fact]
	public void DomainRulesAddListClear()
	{
		int domain = AddDomain(Unique("dom") + ".test");
		Assert.Equal("Z", C.Ask("2&", domain, "Fwd", 3, "Y", 1, "From", 1, "boss", 0, 1, "me@x.test", "", "", "", 0));
		Assert.Equal(new[] { "+Fwd|3|Y|1|From|1|boss|0|1|me@x.test||||0" }, C.List("1&", domain));
		Assert.Equal("Z", C.Ask("8&", domain));
		Assert.Empty(C.List("1&", domain));
	}

	[Fact]
	public void UserRulesAddListClear()
	{
		int user = AddUser(AddDomain(Unique("dom") + ".test"), "bob");
		Assert.Equal("Z", C.Ask("2#", user, "Cc", 2, "N", 1, "Cc", 1, "list", 0, 7, "folder", "", "", "", 0));
		Assert.Equal("X05", C.Ask("2#", user, "Big", 3, "Y", 300, "Cc", 1, "list", 0, 0));
		Assert.Equal(new[] { "+Cc|2|N|1|Cc|1|list|0|7|folder||||0" }, C.List("1#", user));
		Assert.Equal("Z", C.Ask("8#", user));
		Assert.Empty(C.List("1#", user));
	}

	[Fact]
	public void RulesForDeliveryComeBackEnabledAndInOrder()
	{
		int domain = AddDomain(Unique("dom") + ".test"), user = AddUser(domain, "bob");
		Assert.Equal("Z", C.Ask("8$"));
		try
		{
			Assert.Equal("Z", C.Ask("2$", "Late", 20, "Y", 5, "X-Flag", 1, "v", 0, 3, "junk", "", "", "", 0));
			Assert.Equal("Z", C.Ask("2$", "Early", 10, "Y", 1, "Subject", 2, "a", 0, 5, "two", "r@x.test", "R", "Re", 0));
			Assert.Equal("Z", C.Ask("2$", "Off", 15, "N", 1, "Subject", 2, "z", 0, 4, "z", "", "", "", 0));
			Assert.Equal("Z", C.Ask("2&", domain, "D", 1, "Y", 1, "To", 1, "t", 0, 6, "dd", "", "", "", 0));
			Assert.Equal("Z", C.Ask("2#", user, "U", 1, "Y", 1, "Cc", 1, "c", 0, 7, "ud", "", "", "", 0));
			Assert.Equal(new[] {
				"+S|1|2|a|0|5|two|r@x.test|R|Re|0",
				"+S|5:X-Flag|1|v|0|3|junk||||0",
				"+D|1|1|t|0|6|dd||||0",
				"+U|1|1|c|0|7|ud||||0",
				"Z" }, Quick("uR", "admin", user));
		}
		finally
		{
			Assert.Equal("Z", C.Ask("8$"));
		}
		Assert.Equal(new[] { "Z" }, Quick("uR", "admin", 0));
		Assert.Equal(new[] { "X02" }, Quick("uR", "wrong", user));
	}
}
