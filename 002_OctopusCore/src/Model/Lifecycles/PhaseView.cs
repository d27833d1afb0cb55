/*
 * Builds a read-only view of a lifecycle's phases. Each phase is a snapshot with its own copies of
 * the target lists. PhaseView is a list of these snapshots and can narrow a set of environments to
 * those that some phase targets. Retention policies are passed into the snapshot constructors
 * separately, and any policies stored on the Phase are not read. TenantEnvironmentStatus pairs a
 * tenant with its mapped environments, a flag that starts true, and an empty allowed list for the
 * caller to fill.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles.Retention;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Lifecycles
{
    public class PhaseView : List<PhaseViewPhase>
    {
        /// <summary>
        /// Each phase's combined targets become (target, phase) pairs, which are inner-joined to
        /// the given environments on the target's Value against env.Id. Ids with no matching
        /// environment and environments no phase targets are both dropped, and a phase with no
        /// targets adds nothing. Order follows phase order, then target order. Duplicates survive:
        /// phases with targets [A, B] and [B] over environments {A, B, C} give [A, B, B].
        /// </summary>
        public IList<StaticDeploymentEnvironment> FilterEnvironments(IReadOnlyCollection<StaticDeploymentEnvironment> environments)
            => this
                .SelectMany(phase => phase.GetAllDeploymentTargets().Select(x => (target: x.Value, phase)))
                .Join(environments, a => a.target, env => env.Id, (a, env) => env)
                .ToArray();

        /// <summary>
        /// Takes the ids of FilterEnvironments' result, duplicates included, and hands them to
        /// ToReferenceCollection.
        /// </summary>
        public ReferenceCollection<DeploymentEnvironmentId> GetAllowedEnvironments(IReadOnlyCollection<StaticDeploymentEnvironment> environments)
        {
            return FilterEnvironments(environments)
                .Select(e => e.Id)
                .ToReferenceCollection<DeploymentEnvironmentId>();
        }
    }

    public class PhaseViewPhase
    {
        /// <summary>
        /// Builds a phase with no targets, a minimum of zero, and both flags false; only the id,
        /// name and policies are set.
        /// </summary>
        public PhaseViewPhase(string id, string name, ReleaseRetentionPolicy? releaseRetentionPolicy, TentacleRetentionPolicy? tentacleRetentionPolicy)
        {
            Id = id;
            Name = name;
            AutomaticDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>();
            OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>();
            ReleaseRetentionPolicy = releaseRetentionPolicy;
            TentacleRetentionPolicy = tentacleRetentionPolicy;
        }

        /// <summary>
        /// New collections are built from the phase's lists, so later edits to the Phase do not
        /// show in this snapshot. The retention policies come from the arguments, not from the
        /// phase.
        /// </summary>
        public PhaseViewPhase(Phase phase, ReleaseRetentionPolicy? releaseRetentionPolicy, TentacleRetentionPolicy? tentacleRetentionPolicy)
        {
            Id = phase.Id;
            Name = phase.Name;
            ReleaseRetentionPolicy = releaseRetentionPolicy;
            TentacleRetentionPolicy = tentacleRetentionPolicy;
            AutomaticDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>(phase.AutomaticDeploymentTargets);
            OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>(phase.OptionalDeploymentTargets);
            MinimumEnvironmentsBeforePromotion = phase.MinimumEnvironmentsBeforePromotion;
            IsOptionalPhase = phase.IsOptionalPhase;
            IsPriorityPhase = phase.IsPriorityPhase;
        }

        /// <summary>
        /// Copy constructor for derived types. Target lists are copied, but both retention policies
        /// are the same instances as in the source.
        /// </summary>
        protected PhaseViewPhase(PhaseViewPhase phase)
        {
            Id = phase.Id;
            Name = phase.Name;
            ReleaseRetentionPolicy = phase.ReleaseRetentionPolicy;
            TentacleRetentionPolicy = phase.TentacleRetentionPolicy;
            AutomaticDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>(phase.AutomaticDeploymentTargets);
            OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>(phase.OptionalDeploymentTargets);
            MinimumEnvironmentsBeforePromotion = phase.MinimumEnvironmentsBeforePromotion;
            IsOptionalPhase = phase.IsOptionalPhase;
            IsPriorityPhase = phase.IsPriorityPhase;
        }

        public string Id { get; }
        public string Name { get; }
        public ReferenceCollection<DeploymentEnvironmentId> AutomaticDeploymentTargets { get; }
        public ReferenceCollection<DeploymentEnvironmentId> OptionalDeploymentTargets { get; }
        public int MinimumEnvironmentsBeforePromotion { get; }
        public bool IsOptionalPhase { get; }
        public bool IsPriorityPhase { get; }
        public ReleaseRetentionPolicy? ReleaseRetentionPolicy { get; }
        public TentacleRetentionPolicy? TentacleRetentionPolicy { get; }

        public ReferenceCollection<DeploymentEnvironmentId> GetAllDeploymentTargets()
            => new(AutomaticDeploymentTargets.Concat(OptionalDeploymentTargets));
    }

    public class TenantEnvironmentStatus
    {
        /// <summary>
        /// The environments collection is stored as given, not copied. The tenant starts able to
        /// proceed, with no allowed environments.
        /// </summary>
        public TenantEnvironmentStatus(TenantId tenantId, ReferenceCollection<DeploymentEnvironmentId> environments)
        {
            TenantId = tenantId;
            MappedEnvironments = environments;
            CanProceedToNextPhase = true;
            AllowedEnvironments = new ReferenceCollection<DeploymentEnvironmentId>();
        }

        public TenantId TenantId { get; }
        public ReferenceCollection<DeploymentEnvironmentId> MappedEnvironments { get; }
        public bool CanProceedToNextPhase { get; set; }
        /// <summary>
        /// The getter is read-only, but the collection is mutable; callers add allowed ids to it.
        /// </summary>
        public ReferenceCollection<DeploymentEnvironmentId> AllowedEnvironments { get; }
    }
}
