/*
 * Keeps a lifecycle's description, phases and retention policies in one JsonColumn object and
 * exposes them through NotMapped properties. BuildPhaseView turns the stored phases into a
 * PhaseView, and the environment filters run against that view. When there are no phases, the view
 * is built automatically from environments in sort order, grouped by name with digits removed. The
 * retention lookups walk phases in order: each phase inherits the latest non-null policy from the
 * phases before it, or else the lifecycle's own policy. LifecycleProgression is a separate holder
 * whose constructor sets empty collections and keep-forever retention.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Lifecycles
{
    [UniqueConstraint("LifecycleUniqueNamePerSpace", "A lifecycle with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("LifecycleSlugUnique", "A lifecycle with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(Slug))]
    public class Lifecycle : LifecycleBase
    {
        /// <summary>
        /// Field initializers run before the base constructor, so this object already exists when
        /// LifecycleBase's constructor assigns the retention policies through the overrides below.
        /// </summary>
        private JsonColumn Json { get; set; } = new JsonColumn();

        [JsonConstructor] // Can't use PrivateConstructorForDapper due to NotMapped attribute
        protected Lifecycle()
        {
            // A new JsonColumn leaves Phases null, and BuildPhaseView reads Phases.Count, so both
            // constructors set an empty list.
            Phases = new List<Phase>();
        }

        public Lifecycle(SpaceId spaceId, LifecycleId id, string name, string slug) : base(spaceId, id, name, slug)
        {
            Phases = new List<Phase>();
        }

        /// <summary>
        /// The setter discards any value, so Type always reads Progression, which is the
        /// discriminator value this class is mapped to in LifecycleBaseEntityTypeConfiguration.
        /// </summary>
        public override LifecycleType Type
        {
            get => LifecycleType.Progression;
            protected set { }
        }

        [NotMapped]
        public override string Description
        {
            get => Json.Description;
            set => Json.Description = value;
        }

        [NotMapped]
        public List<Phase> Phases
        {
            get => Json.Phases;
            protected set => Json.Phases = value;
        }

        [NotMapped]
        public override ReleaseRetentionPolicy ReleaseRetentionPolicy
        {
            get => Json.ReleaseRetentionPolicy;
            set => Json.ReleaseRetentionPolicy = value;
        }
        
        [NotMapped]
        public override TentacleRetentionPolicy TentacleRetentionPolicy
        {
            get => Json.TentacleRetentionPolicy;
            set => Json.TentacleRetentionPolicy = value;
        }

        /// <summary>
        /// With no phases, environments are grouped into "autophase-" phases, each inheriting the
        /// lifecycle's retention policies. Otherwise each phase gets its resolved retention, and
        /// any phase with no targets receives every environment that no phase lists.
        /// </summary>
        public PhaseView BuildPhaseView(IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments)
        {
            var result = new PhaseView();
            if (Phases.Count == 0)
            {
                PhaseViewPhase? currentPhase = null;
                foreach (var environment in allEnvironments.OrderBy(e => e.SortOrder))
                {
                    var currentPhaseName = NormalizeEnvironmentName(environment.Name);
                    // Reuse a digit-free name only if no other phase has it. Sorted Dev, Test1,
                    // Test2, Prod, Test3 gives the phases Dev, Test (Test1 and Test2), Prod and
                    // Test3, because "Test" is already taken when Test3 comes after Prod.
                    var nextPhaseName = result.Any(p => p != currentPhase && p.Name == currentPhaseName) 
                        ? environment.Name 
                        : currentPhaseName;

                    // Only consecutive environments with the same name share a phase; a change of
                    // name starts a new one.
                    if (currentPhase?.Name != nextPhaseName)
                        currentPhase = null;

                    if (currentPhase == null)
                    {
                        currentPhase = new PhaseViewPhase("autophase-" + nextPhaseName, nextPhaseName, ReleaseRetentionPolicy, TentacleRetentionPolicy);
                        result.Add(currentPhase);
                    }

                    currentPhase.OptionalDeploymentTargets.Add(environment.Id.ToDeploymentEnvironmentId());
                }
            }
            else
            {
                // Collects the targets of every phase before any gaps are filled, so environments
                // listed by a later phase are also excluded.
                var seenBefore = new ReferenceCollection<DeploymentEnvironmentId>();
                
                foreach (var phase in Phases)
                {
                    var phaseView = new PhaseViewPhase(phase, GetReleaseRetentionForPhase(phase), GetTentacleRetentionForPhase(phase));
                    seenBefore.AddRange(phaseView.GetAllDeploymentTargets());
                    result.Add(phaseView);
                }

                foreach (var phase in result)
                {
                    // Each empty phase gets the same set of unlisted environments, in sort order.
                    if (phase.GetAllDeploymentTargets().Count == 0)
                    {
                        phase.OptionalDeploymentTargets.AddRange(allEnvironments.OrderBy(e => e.SortOrder).Select(e => e.Id.ToDeploymentEnvironmentId()).Where(e => !seenBefore.Contains(e)));
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Goes through phases in order and keeps the latest non-null phase policy, stopping at the
        /// phase that contains the environment. Example: A(policy X), B(no policy, holds env) gives
        /// X. If no phase holds the environment, the result is the last non-null policy across all
        /// phases.
        /// </summary>
        public TentacleRetentionPolicy GetTentacleRetentionPolicyForEnvironment(PhaseView phases, DeploymentEnvironmentBase environment)
        {
            var retentionPolicy = TentacleRetentionPolicy ?? TentacleRetentionPolicy.Default();
            foreach(var phase in phases)
            {
                if (phase.TentacleRetentionPolicy != null)
                    retentionPolicy = phase.TentacleRetentionPolicy;
                if (phase.GetAllDeploymentTargets().Contains(environment.Id.ToDeploymentEnvironmentId()))
                    break;
            }

            return retentionPolicy;
        }

        /// <summary>
        /// Order of fallback: the phase's own policy, then the nearest earlier phase that has one,
        /// then the lifecycle's policy.
        /// </summary>
        public ReleaseRetentionPolicy GetReleaseRetentionForPhase(Phase phase)
        {
            return phase.ReleaseRetentionPolicy ?? Phases.TakeWhile(p => p != phase).Where(p => p.ReleaseRetentionPolicy != null).Select(p => p.ReleaseRetentionPolicy).LastOrDefault() ?? ReleaseRetentionPolicy;
        }

        public TentacleRetentionPolicy GetTentacleRetentionForPhase(Phase phase)
        {
            return phase.TentacleRetentionPolicy ?? Phases.TakeWhile(p => p != phase).Where(p => p.TentacleRetentionPolicy != null).Select(p => p.TentacleRetentionPolicy).LastOrDefault() ?? TentacleRetentionPolicy;
        }
        
        static string NormalizeEnvironmentName(string environmentName)
        {
            // This could just be distinct on a world which removed all numbers prior to processing, but trying not to introduce too much weirdness.
            var nonNumericName =  Regex.Replace(environmentName, @"\d+", "");
            return nonNumericName;
        }

        /// <summary>
        /// Builds an id from a project group id; "g-1" gives "lifecycle-g-1".
        /// </summary>
        public static string GetIdFromProjectGroup(string projectGroupId)
        {
            return "lifecycle-" + projectGroupId;
        }
        
        /// <summary>
        /// Both filters build the phase view from the same collection they then filter against.
        /// </summary>
        public IEnumerable<StaticDeploymentEnvironment> FilterEnvironments(IReadOnlyCollection<StaticDeploymentEnvironment> authorizedEnvironments)
        {
            return BuildPhaseView(authorizedEnvironments).FilterEnvironments(authorizedEnvironments);
        }

        public ReferenceCollection<DeploymentEnvironmentId> GetAllowedEnvironments(IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments)
        {
            return BuildPhaseView(allEnvironments).GetAllowedEnvironments(allEnvironments);
        }

        /// <summary>
        /// Object serialized into the single "Json" column; DeepClone copies each phase and both
        /// policies so a clone shares no mutable state with the source.
        /// </summary>
        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string? Description { get; set; }
            public List<Phase> Phases { get; set; }
            public ReleaseRetentionPolicy? ReleaseRetentionPolicy { get; set; }
            public TentacleRetentionPolicy? TentacleRetentionPolicy { get; set; }

            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    Description = Description,
                    Phases = Phases.Select(p => p.DeepClone()).ToList(),
                    ReleaseRetentionPolicy = ReleaseRetentionPolicy.DeepClone(),
                    TentacleRetentionPolicy = TentacleRetentionPolicy.DeepClone()
                };
            }
        }
    }


    /// <summary>
    /// Constructor defaults: empty phases, environment and tenant collections, keep-forever release
    /// retention, zero required next deployments and not frozen.
    /// </summary>
    public class LifecycleProgression
    {
        public LifecycleProgression()
        {
            Phases = new List<PhaseProgression>();
            NextDeployments = new ReferenceCollection<DeploymentEnvironmentId>();
            AllowedEnvironments = new ReferenceCollection<DeploymentEnvironmentId>();
            ReleaseRetentionPeriod = ReleaseRetentionPolicy.KeepForever();
            AllowedTenantEnvironments = new Dictionary<TenantId, ReferenceCollection<DeploymentEnvironmentId>>();
        }

        public List<PhaseProgression> Phases { get; set; }
        public virtual string? CurrentPhase { get; set; }
        public string? ReleaseRetentionPhase { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> AllowedEnvironments { get; set; }
        public IDictionary<TenantId, ReferenceCollection<DeploymentEnvironmentId>> AllowedTenantEnvironments { get; set; }
        public int NextDeploymentsMinimumRequired { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> NextDeployments { get; set; }
        public ReleaseRetentionPolicy ReleaseRetentionPeriod { get; set; }
        public bool Frozen { get; set; }
    }
}
