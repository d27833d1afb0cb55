/*
 * Mutable model of a release's progress through a lifecycle: its phases, the current and retention
 * phases, allowed environments overall and per string key, next deployments and how long the
 * release is kept.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Resources;

namespace CalvaDor.Communications.Lifecycles
{
    public class LifecycleProgression
    {
        /// <summary>
        /// Collections start empty and retention starts as keep forever; CurrentPhase,
        /// ReleaseRetentionPhase and NextDeployments stay null until set.
        /// </summary>
        public LifecycleProgression()
        {
            Phases = new List<PhaseProgression>();
            AllowedEnvironments = new ReferenceCollection();
            DeployImmediatelyTo = new ReferenceCollection();
            ReleaseRetentionPeriod = RetentionPeriod.KeepForever();
            AllowedTenantEnvironments = new Dictionary<string, ReferenceCollection>();
        }

        public List<PhaseProgression> Phases { get; set; }

        public virtual string CurrentPhase { get; set; }

        public string ReleaseRetentionPhase { get; set; }

        public ReferenceCollection AllowedEnvironments { get; set; }
        public IDictionary<string, ReferenceCollection> AllowedTenantEnvironments { get; set; }

        public int NextDeploymentsMinimumRequired { get; set; }

        public ReferenceCollection NextDeployments { get; set; }

        public ReferenceCollection DeployImmediatelyTo { get; set; }

        public RetentionPeriod ReleaseRetentionPeriod { get; set; }

        public bool Frozen { get; set; }
    }
}
