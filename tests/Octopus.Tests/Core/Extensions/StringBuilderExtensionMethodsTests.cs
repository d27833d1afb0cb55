/*
 * Checks that AppendLines puts Environment.NewLine after each string, so the last line also ends
 * with a break and is not left bare.
 */
using System.Text;
using Octopus.Core.Extensions;

namespace Octopus.Tests.Core.Extensions;

public class StringBuilderExtensionMethodsTests
{
    [Fact]
    public void Appended_lines_are_each_followed_by_a_line_break()
    {
        var sb = new StringBuilder();

        sb.AppendLines(["first", "second"]);

        Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, sb.ToString());
    }
}
