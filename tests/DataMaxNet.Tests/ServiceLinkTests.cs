using Xunit;

namespace DataMaxNet.Tests;

public class ServiceLinkTests : ServerTest
{
	public ServiceLinkTests(Server server) : base(server)
	{
	}

	[Fact]
	public void LiveServiceConnectsAreRefusedWithoutALicence()
	{
		foreach ((string code, string service) in new[] { ("|M", "SMTPMax"), ("|P", "POPMax"), ("|I", "IMAPMax"), ("|Q", "QueueMax") })
		{
			using Client link = new Client(Server);
			Assert.Equal($"XXXToo many copies of {service} running", link.Ask(code, "host.test"));
			Assert.Null(link.Line());
		}
		Assert.Empty(C.List("||"));
	}

	[Fact]
	public void ReportsAndTracingOfAServiceThatIsNotThere()
	{
		Assert.Equal("X07", C.Ask("<0", "host.test"));
		Assert.Equal("X07", C.Ask("<1", "host.test"));
		Assert.Equal("X07", C.Ask("<2", "host.test"));
		// Tracing starts silently, and a trace line from a service is passed on to no one.
		C.Send("_0", "host.test", 1);
		C.Send("_3", "host.test", 1);
		C.Send(".01\x1Ftext");
		Assert.Equal("sync", C.Ask("?sync"));
		Assert.Equal("Z", C.Ask("+2", "bob@x.test", "0A000001"));
		Assert.Equal("Z", C.Ask("-2", "bob@x.test", "0A000001"));
		Assert.Equal("XXXInvalid e-mail address format", C.Ask("+2", "bob", "0A000001"));
	}
}
