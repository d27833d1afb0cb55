/*
 * Converts a PhaseViewPhase into the same PhaseResource shape the domain phase mapper produces,
 * with matching null handling and matching retention and target conversions.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    public static class PhaseViewPhaseExtensionMethods
    {
        public static PhaseResource? ToPhaseResource(this PhaseViewPhase? source)
        {
            if (source == null)
            {
                // As with the domain phase mapper, a null source goes to ThisShouldNeverHappen
                // and, if that returns, maps to null.
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({typeof(PhaseViewPhaseExtensionMethods)}) #FixOurNullability.");
                return null;
            }
            
            // A null or empty name becomes string.Empty, so Name is never null here.
            // IsPriorityPhase is not copied and keeps whatever value PhaseResource starts with.
            var resource = new PhaseResource
            {
                Id = source.Id,
                Name = string.IsNullOrEmpty(source.Name) ? string.Empty : source.Name,
                ReleaseRetentionPolicy = source.ReleaseRetentionPolicy?.ToRetentionPeriodResource(),
                TentacleRetentionPolicy = source.TentacleRetentionPolicy?.ToRetentionPeriodResource(),
                AutomaticDeploymentTargets = source.AutomaticDeploymentTargets.ToReferenceCollection(),
                OptionalDeploymentTargets = source.OptionalDeploymentTargets.ToReferenceCollection(),
                MinimumEnvironmentsBeforePromotion = source.MinimumEnvironmentsBeforePromotion,
                IsOptionalPhase = source.IsOptionalPhase
            };
            return resource;
        }
    }
}
