/*
 * Trigger filter that reports its type as ArcFeedFilter and holds package references in a
 * collection that starts empty rather than null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Triggers
{
    public class ArcFeedFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.ArcFeedFilter;
        public ReferenceCollection<DeploymentActionPackageResource> Packages { get; set; } = new();
    }
}
