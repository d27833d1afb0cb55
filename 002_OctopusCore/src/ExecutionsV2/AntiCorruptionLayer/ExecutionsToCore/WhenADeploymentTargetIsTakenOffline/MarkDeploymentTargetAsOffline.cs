/*
 * Reacts to a transient-error event from process execution by taking the reported machine offline
 * and committing that change through the machine offline service. The work runs under a tracing
 * activity linked from the message headers.
 */
using System.Threading.Tasks;
using NServiceBus;
using NodaTime;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenADeploymentTargetIsTakenOffline;

[Endpoint("CoreEndpoint")]
public class MarkDeploymentTargetAsOffline : IHandleMessages<TransientErrorDetectedServiceBusEvent>
{
    readonly IMachineOfflineService machineOfflineService;
    readonly IClock clock;

    public MarkDeploymentTargetAsOffline(IMachineOfflineService machineOfflineService, IClock clock)
    {
        this.machineOfflineService = machineOfflineService;
        this.clock = clock;
    }
    
    public async Task Handle(TransientErrorDetectedServiceBusEvent fact, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
            context.MessageHeaders,
            "Handle TransientErrorDetectedServiceBusEvent");

        // The offline instant comes from the injected clock, so it records when this handler runs,
        // not a time carried by the event.
        await machineOfflineService.TakeMachineOfflineAndCommit(fact.MachineId, clock.GetCurrentInstant(),  context.CancellationToken);
    }
}
