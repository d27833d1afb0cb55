/*
 * Models one lifecycle phase: a name, two lists of environment ids (automatic and optional), a
 * promotion threshold, optional and priority flags, and optional release and tentacle retention
 * policies. The constructor gives each phase a fresh id and empty target lists. DeepClone copies
 * every field, cloning the lists and policies. Computed target views are marked JsonIgnore so
 * Newtonsoft.Json does not write them. PhaseProgression is a separate plain status record with no
 * logic.
 */
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Model.Lifecycles
{
    public class Phase : IId<string>, INamed, IDeepCloneable<Phase>
    {
        public Phase()
        {
            // A random GUID string per new phase; DeepClone replaces it with the source's id, so a
            // clone keeps the same identity.
            Id = Guid.NewGuid().ToString();
            AutomaticDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>();
            OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>();
        }

        public string Id { get; set; }

        public string Name { get; set; }
        /// <summary>
        /// The private setter means only the constructor and DeepClone's initializer can swap these
        /// collections; callers change their contents instead.
        /// </summary>
        public ReferenceCollection<DeploymentEnvironmentId> AutomaticDeploymentTargets { get; private set; }
        public ReferenceCollection<DeploymentEnvironmentId> OptionalDeploymentTargets { get; private set; }
        public int MinimumEnvironmentsBeforePromotion { get; set; }
        public bool IsOptionalPhase { get; set; }
        public bool IsPriorityPhase { get; set; }
        public ReleaseRetentionPolicy? ReleaseRetentionPolicy { get; set; }
        public TentacleRetentionPolicy? TentacleRetentionPolicy { get; set; }

        [JsonIgnore]
        public IEnumerable<DeploymentEnvironmentId> AllDeploymentTargets => AutomaticDeploymentTargets.Union(OptionalDeploymentTargets);

        [JsonIgnore]
        public bool CanTargetAnyEnvironment => AutomaticDeploymentTargets.None() && OptionalDeploymentTargets.None();

        public ReferenceCollection<DeploymentEnvironmentId> GetAllDefinedDeploymentTargets()
        {
            // Unlike AllDeploymentTargets this uses Concat, so an id in both lists reaches the new
            // collection twice, and ReferenceCollection decides what to keep.
            return new ReferenceCollection<DeploymentEnvironmentId>(AutomaticDeploymentTargets.Concat(OptionalDeploymentTargets));
        }

        public Phase DeepClone()
        {
            // Target lists are cloned rather than shared, and each retention policy is cloned
            // through its own DeepClone, with null staying null.
            return new()
            {
                Id = Id,
                Name = Name,
                AutomaticDeploymentTargets = AutomaticDeploymentTargets.Clone(),
                OptionalDeploymentTargets = OptionalDeploymentTargets.Clone(),
                MinimumEnvironmentsBeforePromotion = MinimumEnvironmentsBeforePromotion,
                IsOptionalPhase = IsOptionalPhase,
                IsPriorityPhase = IsPriorityPhase,
                ReleaseRetentionPolicy = ReleaseRetentionPolicy?.DeepClone(),
                TentacleRetentionPolicy = TentacleRetentionPolicy?.DeepClone()
            };
        }
    }

    /// <summary>
    /// A flat, mutable record of a phase's progress; the next-deployment list may be null.
    /// </summary>
    public class PhaseProgression
    {
        public string? Name { get; set; }
        public int NextDeploymentsMinimumRequired { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId>? NextDeployments { get; set; }
        public bool HasStarted { get; set; }
        public bool Blocked { get; set; }
        public bool Complete { get; set; }
        public bool IsOptional { get; set; }
        public bool IsPriority { get; set; }
    }
}
