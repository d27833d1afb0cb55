/*
 * Holds the metadata of a step package whose type is "step", as deserialized from its
 * metadata.json, and checks its instructions. The JsonRequired properties must be present in the
 * JSON. ApiVersions and Dependencies may be left out but not set to null. Validate checks
 * PreInstructions and then PostInstructions, and throws on the first instruction that fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Versioning;

namespace Octopus.Core.StepPackages;

public class DeploymentStepMetadata(
    IVersion schemaVersion,
    IVersion version,
    string id,
    string name,
    string type,
    string description,
    string launcher
    ) : IStepPackageMetadata
{
    [JsonRequired]
    public IVersion SchemaVersion { get; } = schemaVersion;

    [JsonRequired]
    public IVersion Version { get; } = version;

    [JsonRequired]
    public string Id { get; } = id;

    [JsonRequired]
    public string Name { get; } = name;

    [JsonRequired]
    public string Type { get; } = type;

    [JsonRequired]
    public string Description { get; } = description;

    [JsonRequired]
    public string Launcher { get; } = launcher;

    [JsonProperty(Required = Required.DisallowNull)]
    public IDictionary<string, IVersion> ApiVersions { get; init; } = StepApiCompatibilityChecker.DefaultPackageApiVersions;

    [JsonProperty(Required = Required.DisallowNull)]
    public IDictionary<string, IVersion> Dependencies { get; init; } = new Dictionary<string, IVersion>();

    /// <summary>
    /// When set, this id is looked up in Dependencies by GetAssociatedDeploymentTargetIdentifier to
    /// find the version of the associated deployment target.
    /// </summary>
    public string? DeploymentTargetId { get; init; }

    public string[] Categories { get; init; } = [];

    public bool Prerelease { get; init; }

    public string? ReleaseNotesUrl { get; init; }

    public bool CanRunInExecutionContainer { get; init; }

    public Instruction[] PreInstructions { get; init; } = [];

    public Instruction[] PostInstructions { get; init; } = [];

    [JsonIgnore]
    public bool IsAStep => true;

    public void Validate()
    {
        void ValidateInstruction(string context, Instruction instruction)
        {
            // The launcher must equal "calamari" exactly; the comparison is case-sensitive, so
            // "Calamari" is rejected.
            if (instruction.Launcher != "calamari") throw new Exception($"{context} for {Id}@{Version} package defines an unsupported ({instruction.Launcher}) launcher.");
            // A factory is used so that a missing key and an empty command throw the same message.
            var computeExceptionMessage = () => new Exception($"{context} for {Id}@{Version} package is missing the required 'command' attribute for Calamari launcher.");
            if (!instruction.Data.TryGetValue("command", out var stringToken)) throw computeExceptionMessage();
            var command = stringToken.Value<string>();
            // A command token that is null or an empty string is treated the same as a missing
            // 'command' key.
            if (string.IsNullOrEmpty(command)) throw computeExceptionMessage();
        }

        foreach (var preInstruction in PreInstructions)
        {
            ValidateInstruction("PreInstruction", preInstruction);
        }

        foreach (var postInstruction in PostInstructions)
        {
            ValidateInstruction("PostInstruction", postInstruction);
        }
    }
}
