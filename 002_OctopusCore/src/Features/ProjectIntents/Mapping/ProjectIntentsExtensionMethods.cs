/*
 * Maps an intents model to its resource by copying all ten properties one for one, including the
 * ids and the questionnaire answers.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ProjectIntents.Mapping
{
    public static class ProjectIntentsExtensionMethods
    {
        /// <summary>
        /// Calling this on a null source throws when Id is read, so callers guard with a
        /// null-conditional call.
        /// </summary>
        public static ProjectIntentsResource ToProjectIntentsResource(this Model.ProjectIntents.ProjectIntents source)
        {
            return new ProjectIntentsResource()
            {
                Id = source.Id, SpaceId = source.SpaceId, ProjectId = source.ProjectId, ProjectGroupId = source.ProjectGroupId,
                ApplicationType = source.ApplicationType, BuildServer = source.BuildServer, DeploymentLocation = source.DeploymentLocation,
                PackageLocation = source.PackageLocation, IsVcsProject = source.IsVcsProject, RunbookOnly = source.RunbookOnly
            };
        }
    }
}
