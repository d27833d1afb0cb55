/*
 * Trigger filter that reports type MachineFilter and narrows matches by environment ids, roles,
 * event groups and event categories.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Resources.Triggers
{
    public class MachineFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.MachineFilter;

        /// <summary>
        /// All four collections start empty, so readers can enumerate them without null checks
        /// unless a caller assigns null.
        /// </summary>
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new();
        public ReferenceCollection Roles { get; set; } = new();
        public ReferenceCollection EventGroups { get; set; } = new();
        public ReferenceCollection EventCategories { get; set; } = new();
    }
}
