/*
 * Holds the metadata of a step package whose type is "deployment-target". It has the same required
 * properties and the same defaults as step metadata. It has no instructions, no deployment target
 * id and no Validate method, so StepPackageMetadataReader deserializes it without further checks.
 */
using Newtonsoft.Json;
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Versioning;

namespace Octopus.Core.StepPackages;

public class DeploymentTargetMetadata(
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

    public string[] Categories { get; init; } = [];

    public bool Prerelease { get; init; }

    public string? ReleaseNotesUrl { get; init; }

    public bool CanRunInExecutionContainer { get; init; }

    [JsonIgnore]
    public bool IsAStep => false;
}
