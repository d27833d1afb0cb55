/*
 * Checks that the account converter reads JSON that already holds a Details object. It keeps the
 * known Name property and moves the unknown Password property into Details, next to the existing
 * Username entry.
 */
using Newtonsoft.Json;
using Octopus.Core.Serialization;

namespace Octopus.Tests.Core.Serialization;

public class AccountResourceConverterTests
{
    public class Account
    {
        public string Name { get; set; } = "";
        public Dictionary<string, string> Details { get; set; } = new();
    }

    [Fact]
    public void An_account_that_already_has_a_details_object_is_read_with_the_unknown_properties_merged_into_it()
    {
        var account = JsonConvert.DeserializeObject<Account>(
            """{ "Name": "a", "Details": { "Username": "u" }, "Password": "p" }""",
            new AccountResourceConverter<Account>())!;

        Assert.Equal("a", account.Name);
        Assert.Equal("u", account.Details["Username"]);
        Assert.Equal("p", account.Details["Password"]);
    }
}
