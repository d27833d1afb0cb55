/*
 * Trigger filter that reports type FeedFilter and holds its package selections in a collection
 * that starts empty.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Triggers
{
    public class FeedFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.FeedFilter;
        public ReferenceCollection<DeploymentActionSlugPackageResource> Packages { get; set; } = new();
    }

    /// <summary>
    /// Immutable pair naming a package reference by id or name together with the slug of the
    /// deployment action that uses it.
    /// </summary>
    public record DeploymentActionSlugPackageResource(DeploymentActionSlug DeploymentActionSlug, PackageReferenceIdOrName PackageReference);
}
