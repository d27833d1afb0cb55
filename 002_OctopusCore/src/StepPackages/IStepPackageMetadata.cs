/*
 * Describes a step package. It holds schema and package versions, identity and display text,
 * launcher and categories. It has flags for being a step, prerelease and execution-container use.
 * It also has string-keyed maps of API versions and dependencies.
 */
using Octopus.Versioning;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageMetadata
    {
        IVersion SchemaVersion { get; }
        IVersion Version { get; }
        string Id { get; }
        string Name { get; }
        string Type { get; }
        string Description { get; }
        string Launcher { get; }
        string[] Categories { get; }
        bool IsAStep { get; }
        bool Prerelease { get; }
        string? ReleaseNotesUrl { get; }
        IDictionary<string, IVersion> ApiVersions { get; }
        IDictionary<string, IVersion> Dependencies { get; }
        bool CanRunInExecutionContainer { get; }
    }
}
