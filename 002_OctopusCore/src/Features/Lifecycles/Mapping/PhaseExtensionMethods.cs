/*
 * Converts a domain phase into a PhaseResource field by field. Retention policies become retention
 * periods and deployment target sets become reference collections.
 */
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles.Mapping
{
    public static class PhaseExtensionMethods
    {
        public static PhaseResource? ToPhaseResource(this Phase? source)
        {
            // A null phase is passed to ThisShouldNeverHappen with a message naming this class. If
            // that call returns, the mapper yields null instead of a resource.
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({typeof(PhaseExtensionMethods)}) #FixOurNullability.");
                return null;
            }
            
            // Phase-level retention policies are optional here: a null policy stays null through
            // ?. and is not converted. The lifecycle-level mapping calls the conversion without ?.
            var resource = new PhaseResource
            {
                Id = source.Id,
                Name = source.Name,
                ReleaseRetentionPolicy = source.ReleaseRetentionPolicy?.ToRetentionPeriodResource(),
                TentacleRetentionPolicy = source.TentacleRetentionPolicy?.ToRetentionPeriodResource(),
                AutomaticDeploymentTargets = source.AutomaticDeploymentTargets.ToReferenceCollection(),
                OptionalDeploymentTargets = source.OptionalDeploymentTargets.ToReferenceCollection(),
                MinimumEnvironmentsBeforePromotion = source.MinimumEnvironmentsBeforePromotion,
                IsOptionalPhase = source.IsOptionalPhase,
                IsPriorityPhase = source.IsPriorityPhase
            };
            return resource;
        }
    }
}
