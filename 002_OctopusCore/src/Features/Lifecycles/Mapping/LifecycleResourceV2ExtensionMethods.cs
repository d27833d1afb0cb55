/*
 * Builds the V2 resource for a stored lifecycle. ToLifecycleResource picks the concrete resource
 * by the lifecycle's runtime type. It then copies the description and both retention policies,
 * which the two kinds share, onto the resource. Any other LifecycleBase subtype throws
 * NotSupportedException before anything is copied.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    /// <summary>
    /// Maps a stored lifecycle of either kind to its V2 resource: a progression lifecycle with its
    /// phases in stored order, or an ephemeral environment lifecycle with its parent environment.
    /// </summary>
    static class LifecycleResourceV2ExtensionMethods
    {
        public static LifecycleResourceBaseV2 ToLifecycleResource(this LifecycleBase source)
        {
            LifecycleResourceBaseV2 resource = source switch
            {
                Lifecycle lifecycle => ToLifecycleResourceV2(lifecycle),
                EphemeralEnvironmentLifecycle ephemeral => new EphemeralEnvironmentLifecycleResourceV2(
                    ephemeral.Id.ToLifecycleId()!, ephemeral.SpaceId, ephemeral.Slug, ephemeral.Name, ephemeral.ParentEnvironmentId),
                _ => throw new NotSupportedException($"Can not map {source.GetType()} to {nameof(LifecycleResourceBaseV2)}. No mapping is defined.")
            };

            // The null-forgiving operators pass on whatever the source holds, null included,
            // without a check.
            resource.Description = source.Description!;
            resource.ReleaseRetentionPolicy = source.ReleaseRetentionPolicy.ToRetentionPeriodResource()!;
            resource.TentacleRetentionPolicy = source.TentacleRetentionPolicy.ToRetentionPeriodResource()!;
            return resource;
        }

        static LifecycleResourceV2 ToLifecycleResourceV2(Lifecycle source)
        {
            var resource = new LifecycleResourceV2(source.Id.ToLifecycleId()!, source.SpaceId, source.Slug, source.Name);
            // Each phase is mapped and appended to the collection the new resource already holds,
            // keeping stored order.
            foreach (var phase in source.Phases.Select(p => p.ToPhaseResource()))
                resource.Phases.Add(phase!);
            return resource;
        }
    }
}
