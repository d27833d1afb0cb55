/*
 * Checks how AzureResourceGroupActionUtils.TemplateParameters rewrites a parameters JSON object
 * using the declared parameter types and variable evaluation. Null values stay JSON null for
 * string, int and object types, while int text that cannot be parsed throws FormatException.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Newtonsoft.Json.Linq;

namespace Octopus.Tests.Server;

public class AzureResourceGroupActionUtilsTests
{
    [Fact]
    public void Template_parameters_write_a_null_value_as_null_and_report_an_int_that_does_not_parse()
    {
        var variables = Substitute.For<IImmutableVariableDictionary>();
        // Evaluation returns its input unchanged, so "#{Missing}" stays literal text and cannot
        // parse as an int.
        variables.EvaluateIgnoringErrors(Arg.Any<string>()).Returns(c => c.Arg<string>());
        var types = new Dictionary<string, string> { ["name"] = "string", ["count"] = "int", ["tags"] = "object" };

        var json = AzureResourceGroupActionUtils.TemplateParameters(
            "{\"name\":{\"value\":null},\"count\":{\"value\":null},\"tags\":{\"value\":null}}", types, variables);

        var parameters = JObject.Parse(json);
        Assert.All(new[] { "name", "count", "tags" }, p => Assert.Equal(JTokenType.Null, parameters[p]!["value"]!.Type));
        Assert.Throws<FormatException>(() => AzureResourceGroupActionUtils.TemplateParameters("{\"count\":{\"value\":\"#{Missing}\"}}", types, variables));
    }
}
