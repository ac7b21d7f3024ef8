/*
 * Sends each command a malformed or missing field and expects an X reply carrying the error text.
 * It then checks that a later ?next request on the same link still gets its answer, so a refused
 * field does not end the connection.
 */
using Xunit;

namespace DataMaxNet.Tests;

public class BadFieldTests : ServerTest
{
	public BadFieldTests(Server server) : base(server)
	{
	}

	[Theory]
	[InlineData("23", "x.test|dir|abc", "XXXInvalid Int field: AccountLimit 'abc'")]
	[InlineData("::", "Q|1", "XXXIllegal flag field: 0")]
	[InlineData("4A", "x|alias", "XXXInvalid Int field: 0 'x'")]
	[InlineData("4d", "", "XXXMissing string field 0")]
	[InlineData("4D", "zz|spam.test", "XXXInvalid IP field: 0 'zz'")]
	[InlineData("4G", "", "XXXMissing string field 0")]
	[InlineData("4u", "", "XXXMissing string field 0")]
	[InlineData("4I", "0A00000G", "XXXInvalid IP field: 0 '0A00000G'")]
	[InlineData("4S", "zz|1|110", "XXXInvalid IP field: 0 'zz'")]
	[InlineData("47", "", "XXXMissing string field 0")]
	[InlineData("44", "x|0", "XXXInvalid Int field: 0 'x'")]
	[InlineData("4U", "zz|a@x.test", "XXXInvalid IP field: 0 'zz'")]
	[InlineData("8v", "x", "XXXInvalid Int field: 0 'x'")]
	[InlineData("9v", "x", "XXXInvalid Int field: 0 'x'")]
	[InlineData("73", "", "XXXMissing string field 0")]
	[InlineData("6d", "", "XXXMissing string field 0")]
	[InlineData("6I", "zz", "XXXInvalid IP field: 0 'zz'")]
	[InlineData("33", "x", "XXXThe input string 'x' was not in a correct format.")]
	[InlineData("34", "x", "XXXThe input string 'x' was not in a correct format.")]
	[InlineData("30", "only one", "X01")]
	public void ABadFieldIsRefusedAndTheLinkGoesOn(string code, string fields, string reply)
	{
		// An empty fields string sends no fields, because "".Split('|') would send one empty
		// field. The IP cases match the rule in ColumnBuilder.AddIP: "zz" fails the
		// eight-character length, and "0A00000G" has eight characters but G is not hexadecimal.
		Assert.Equal(reply, C.Ask(code, fields.Length > 0 ? fields.Split('|') : Array.Empty<object>()));
		Assert.Equal("next", C.Ask("?next"));
	}
}
