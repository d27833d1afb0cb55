/*
 * Defines a record that ties an action slug and a Git dependency name to include and exclude path
 * arrays. Record equality compares those arrays by reference, so equal paths held in different
 * arrays compare unequal.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public record GitTriggerSource
    {
        [JsonConstructor]
        public GitTriggerSource(DeploymentActionSlug deploymentActionSlug, string gitDependencyName,
            string[] includeFilePaths, string[] excludeFilePaths)
        {
            DeploymentActionSlug = deploymentActionSlug;
            GitDependencyName = gitDependencyName;
            IncludeFilePaths = includeFilePaths;
            ExcludeFilePaths = excludeFilePaths;
        }

        public DeploymentActionSlug DeploymentActionSlug { get; init; }
        public string GitDependencyName { get; init; }
        public string[] IncludeFilePaths { get; init; }
        public string[] ExcludeFilePaths { get; init; }
    }
}
