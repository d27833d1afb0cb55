// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Diagnostics.OpenTelemetry.Extensions;

/// <summary>
/// Names of trace tags for what an operation was asked ("octopus.parameter.space_id") and what it gave
/// back ("octopus.result", "octopus.result.count"), the names the program's activities use.
/// </summary>
public static class SemanticTags
{
    const string ParameterPrefix = "octopus.parameter";
    const string ResultPrefix = "octopus.result";

    public static string Parameter(string name) => $"{ParameterPrefix}.{name}";

    public static string Result(string? name = null) => string.IsNullOrEmpty(name) ? ResultPrefix : $"{ResultPrefix}.{name}";
}
