/*
 * Applies a retention policy to a single deployment target, choosing the mechanism by the target's
 * endpoint type. Offline drop targets are cleaned by a batch object built from the offline drop
 * factory, using a target manifest taken from the execution plan. Every other target receives an
 * ad hoc "clean" command on the legacy Calamari flavour, carrying the policy set and the amount to
 * keep.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Targets.OfflineDrop;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class FROZEN_RetentionPolicyTask : IFROZEN_RetentionPolicyTask
    {
        readonly IAdHocActionDispatcher adHocActionDispatcher;
        readonly FROZEN_OfflineDropTargetFactory offlineDropTargetFactory;
        readonly TagTesterFactory tagTesterFactory;
        readonly IEndpointService endpointService;

        public FROZEN_RetentionPolicyTask(
            IAdHocActionDispatcher adHocActionDispatcher,
            FROZEN_OfflineDropTargetFactory offlineDropTargetFactory,
            TagTesterFactory tagTesterFactory,
            IEndpointService endpointService
        )
        {
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.offlineDropTargetFactory = offlineDropTargetFactory;
            this.tagTesterFactory = tagTesterFactory;
            this.endpointService = endpointService;
        }

        public async Task Clean(
            ExecutionPlan plan,
            DeploymentTarget deploymentTarget,
            RetentionPeriod retentionPeriod,
            string retentionPolicySet,
            ITaskLog taskLog,
            CancellationToken cancellationToken
            )
        {
            if (deploymentTarget.Endpoint is OfflineDropEndpoint offlineDropEndpoint)
            {
                // The manifest lookup needs the target in its executions form, so the deployment
                // target is mapped first; the first and third arguments are passed as null.
                var targetManifest = plan.Manifest.GetTargetManifest(
                    null,
                    MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointService),
                    null,
                    tagTesterFactory);

                // The mapped endpoint is cast to ExecutionsOfflineDropEndpoint, so this branch
                // depends on the mapper returning that type for an OfflineDropEndpoint; any other
                // result throws InvalidCastException.
                var offlineDropTarget = offlineDropTargetFactory.CreateBatch(
                    deploymentTarget.Id,
                    (ExecutionsOfflineDropEndpoint)MapFromEndpointToExecutionsEndpoint.Map(offlineDropEndpoint, endpointService)
                );
                // This call is not awaited, so this branch finishes synchronously and uses the
                // policy set, the unit, the quantity to keep and the manifest.
                offlineDropTarget.Clean(retentionPolicySet, retentionPeriod.Unit, retentionPeriod.QuantityToKeep, targetManifest, taskLog);
            }
            else
            {
                var target = MapFromDeploymentTargetToExecutionsDeploymentTarget.Map(deploymentTarget, endpointService);

                await adHocActionDispatcher.Dispatch(
                    target,
                    new ActionHandlerCommandBuilder(context =>
                        context
                            .CalamariCommand(
                                CalamariFlavours.CalamariLegacy,
                                "clean")
                            .WithArgument("retentionPolicySet", retentionPolicySet)
                            .WithArgument(
                                retentionPeriod.Unit == Octopus.Core.Resources.RetentionUnit.Days ? "days" : "releases",
                                retentionPeriod.QuantityToKeep.ToString())
                            .WithIsolation(ExecutionIsolation.Exclusive)),
                    taskLog,
                    cancellationToken
                );
            }
        }
    }
}
