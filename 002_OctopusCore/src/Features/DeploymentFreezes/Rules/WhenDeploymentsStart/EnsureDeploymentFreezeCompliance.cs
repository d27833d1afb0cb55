/*
 * Enforces deployment freezes when a deployment starts, reacting to DeploymentEvent messages and
 * ignoring every type but Started. It loads the deployment, opens a task log through a wrapper
 * that is disposed when Handle exits, and asks IDeploymentFreezeChecker about active freezes and
 * overrides in the same order as the server-task precondition. An autoscale override ends the
 * check, manual overrides are logged against the freezes they name, and any active freeze left
 * uncovered raises a ControlledFailureException naming those freezes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart
{
    public class EnsureDeploymentFreezeCompliance : IHandleEvent<DeploymentEvent>
    {
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deployments;
        readonly ITaskLogFactory taskLogFactory;
        readonly IDeploymentFreezeChecker deploymentFreezeChecker;

        public EnsureDeploymentFreezeCompliance(IReadOnlyDocumentStore<Deployment, DeploymentId> deployments, ITaskLogFactory taskLogFactory, IDeploymentFreezeChecker deploymentFreezeChecker)
        {
            this.deployments = deployments;
            this.taskLogFactory = taskLogFactory;
            this.deploymentFreezeChecker = deploymentFreezeChecker;
        }

        public async Task Handle(DeploymentEvent e, CancellationToken cancellationToken)
        {
            if (e.EventType != DeploymentEventType.Started)
            {
                return;
            }

            var deployment = await deployments.GetAsync(e.DeploymentId, cancellationToken);

            // The using declaration disposes the wrapper on every exit from Handle, including the
            // early returns and the exception thrown below.
            using var taskLogWrapper = DeploymentCompletedTaskLogWorkaroundForV2PipelineContext.CreateInstance(taskLogFactory, e, "Deployment Freeze Compliance");
            var taskLog = taskLogWrapper.TaskLog;
            // With no active freezes nothing is logged and the deployment continues untouched.
            if (!deploymentFreezeChecker.HasActiveDeploymentFreezes(deployment, out var activeFreezes))
            {
                return;
            }

            // Check for autoscale override first - it allows the deployment regardless of manual overrides
            if (deploymentFreezeChecker.HasAutoscaleDeploymentFreezeOverride(deployment, out var autoscaleOverride))
            {
                LogAutoScaleOverride(activeFreezes, taskLog, autoscaleOverride!.Reason);
                return;
            }

            // Even when this is false the out list is assigned, so the uncovered-freeze check
            // below still gets a collection.
            if (deploymentFreezeChecker.HasManualDeploymentFreezeOverrides(deployment, out var manualDeploymentFreezeOverrides))
            {
                LogOverrides(activeFreezes, manualDeploymentFreezeOverrides, taskLog);
            }

            if (deploymentFreezeChecker.HasActiveFreezesWithoutManualOverrides(activeFreezes, manualDeploymentFreezeOverrides, out var activeFreezesWithoutOverrides))
            {
                // For example, uncovered freezes A and B give a message listing A and B joined by
                // "and", with the noun formatted by Plural for a count of two.
                throw new ControlledFailureException($"This deployment is blocked by the deployment {"freeze".Plural(activeFreezesWithoutOverrides.Count)}: {activeFreezesWithoutOverrides.Select(f => f.Name).ReadableJoin("and")}.");
            }
        }

        void LogAutoScaleOverride(IReadOnlyCollection<DeploymentFreeze> activeFreezes, ITaskLog taskLog, string reason)
        {
            // Nothing is written when no freezes are active; Handle calls this only after finding
            // some.
            if (!activeFreezes.Any())
            {
                return;
            }

            taskLog.Info(reason);
        }

        void LogOverrides(IReadOnlyCollection<DeploymentFreeze> activeFreezes, IReadOnlyCollection<ManualDeploymentFreezeOverride> overrides, ITaskLog taskLog)
        {
            foreach (var o in overrides)
            {
                // Selects the active freezes whose Id this override lists; listed ids with no
                // active freeze are ignored.
                var overridenFreezes = activeFreezes.Where(f => o.FreezeIds.Contains(f.Id)).ToList();
                LogOverride(overridenFreezes, o.Reason, taskLog);
            }
        }

        void LogOverride(IReadOnlyCollection<DeploymentFreeze> overridenFreezes, string reason, ITaskLog taskLog)
        {
            // Overrides that match no active freeze produce no log line.
            if(overridenFreezes.None())
            {
                return;
            }
            taskLog.Info($"Overriding deployment {"freeze".Plural(overridenFreezes.Count)} {overridenFreezes.Select(f => f.Name).ReadableJoin("and")}: {reason}.");
        }
    }
}
