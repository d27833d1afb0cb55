/*
 * Defines a record that names a deployment action and a package reference on it. The action is
 * named either by an optional slug or by an id-or-name.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public record DeploymentActionSlugPackage
    {
        [JsonConstructor]
        public DeploymentActionSlugPackage(DeploymentActionSlug? deploymentActionSlug, PackageReferenceIdOrName packageReference, DeploymentActionIdOrName deploymentActionId)
        {
            DeploymentActionSlug = deploymentActionSlug;
            PackageReference = packageReference;
            DeploymentActionId = deploymentActionId;
        }
        
        /// <summary>
        /// Leaves DeploymentActionId at its default. When the slug is non-null, matching uses only
        /// the slug. With a null slug, IsMatch falls back to that default id.
        /// </summary>
        public DeploymentActionSlugPackage(DeploymentActionSlug? deploymentActionSlug, PackageReferenceIdOrName packageReference)
        {
            DeploymentActionSlug = deploymentActionSlug;
            PackageReference = packageReference;
        }
        
        public DeploymentActionSlug? DeploymentActionSlug { get; init; }
        public PackageReferenceIdOrName PackageReference { get; init; }
        
        public DeploymentActionIdOrName DeploymentActionId { get; init; }
    }
}
