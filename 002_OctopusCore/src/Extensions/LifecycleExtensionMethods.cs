/*
 * Decides whether a lifecycle's phases admit a deployment environment, either anywhere in the
 * lifecycle or in its first or last phase. IncludesEnvironment looks for the environment's id
 * among each phase's automatic and optional targets, and LifecycleIncludesAllEnvironments can
 * short-circuit that search to true. The first-phase and last-phase checks pick one phase and test
 * it with PhaseCanTargetEnvironment.
 */
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Extensions
{
    public static class LifecycleExtensionMethods
    {
        public static bool IncludesEnvironment(this Lifecycle lifecycle, StaticDeploymentEnvironment environment)
        {
            // The environment id is converted with ToDeploymentEnvironmentId before it is compared
            // with the phase target lists, because those lists hold DeploymentEnvironmentId
            // values.
            return LifecycleIncludesAllEnvironments(lifecycle)
                || lifecycle.Phases.Any(phase => phase.AutomaticDeploymentTargets.Any(adt => adt == environment.Id.ToDeploymentEnvironmentId())
                    || phase.OptionalDeploymentTargets.Any(adt => adt == environment.Id.ToDeploymentEnvironmentId()));
        }

        /// <summary>
        /// A lifecycle with no phases counts every environment as being in its first phase, and
        /// IsEnvironmentInLastPhase applies the same rule.
        /// </summary>
        public static bool IsEnvironmentInFirstPhase(this Lifecycle lifecycle, DeploymentEnvironmentId environmentId)
            => lifecycle.Phases.IsNullOrEmpty() || PhaseCanTargetEnvironment(lifecycle.Phases.First(), environmentId);

        public static bool IsEnvironmentInLastPhase(this Lifecycle lifecycle, DeploymentEnvironmentId environmentId)
            => lifecycle.Phases.IsNullOrEmpty() || PhaseCanTargetEnvironment(lifecycle.Phases.Last(), environmentId);

        static bool PhaseCanTargetEnvironment(Phase phase, DeploymentEnvironmentId envId)
        {
            // A phase passes if CanTargetAnyEnvironment is set, or if AllDeploymentTargets
            // contains the id.
            return phase.CanTargetAnyEnvironment || phase.AllDeploymentTargets.Contains(envId);
        }

        //if a lifecycle has no phases, or any phase that is defined without any automatic or optional deployment targets, then it effectively includes all enviroments
        static bool LifecycleIncludesAllEnvironments(Lifecycle lifecycle)
        {
            return lifecycle.Phases.IsNullOrEmpty()
                || lifecycle.Phases.Any(phase => phase.AutomaticDeploymentTargets.IsNullOrEmpty() && phase.OptionalDeploymentTargets.IsNullOrEmpty());
        }
    }
}
