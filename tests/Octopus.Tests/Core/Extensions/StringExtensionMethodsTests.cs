/*
 * Checks two string helpers: masking a password given under the Pwd key, and escaping and quoting
 * text for Bash.
 */
using Octopus.Core.Extensions;

namespace Octopus.Tests.Core.Extensions;

public class StringExtensionMethodsTests
{
    [Fact]
    public void Masked_connection_string_hides_a_password_given_as_pwd()
    {
        var masked = StringExtensionMethods.ToMaskedConnectionString("Server=db;User Id=sa;Pwd=s3cret");

        Assert.DoesNotContain("s3cret", masked);
        Assert.Contains("********", masked);
    }

    /// <summary>
    /// Backslashes are doubled and quotes get a backslash, so backslash-quote becomes three
    /// backslashes and a quote, all wrapped in quotes.
    /// </summary>
    [Fact]
    public void Bash_quoting_escapes_a_backslash_before_a_double_quote()
        => Assert.Equal("\"say \\\\\\\"hi\\\\\\\"\"", StringExtensionMethods.EscapeAndQuoteForBash("say \\\"hi\\\""));
}
