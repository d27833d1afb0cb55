using Newtonsoft.Json;

namespace Octopus.Core.StepPackages.InputTokens;

/// <summary>
/// What a package or Git source reference in step inputs becomes before the step runs: the "#{...}"
/// expression for the path its package is extracted to, resolved later with the other variables.
/// Named in camel case like the rest of the inputs.
/// </summary>
public class ActionReferenceToken
{
    public ActionReferenceToken(string extractedPath)
    {
        ExtractedPath = extractedPath;
    }

    [JsonProperty("extractedPath")]
    public string ExtractedPath { get; }
}
