using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Triggers
{
    /// <summary>
    /// One Git dependency of a deployment action that a Git trigger watches, with the file paths it
    /// includes and excludes. Being a record, two sources are equal when all their members are.
    /// </summary>
    public record GitTriggerSourceResource(DeploymentActionSlug DeploymentActionSlug, string GitDependencyName, string[] IncludeFilePaths, string[] ExcludeFilePaths);
}
