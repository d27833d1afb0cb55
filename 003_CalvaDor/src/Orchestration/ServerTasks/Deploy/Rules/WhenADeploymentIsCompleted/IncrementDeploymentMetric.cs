/*
 * Counts finished deployments by handling deployment events. A succeeded event adds one to the
 * metric producer's success counter, and a failed event adds one to its failure counter.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Rules.WhenADeploymentIsCompleted
{
    public class IncrementDeploymentMetric : IHandleEvent<DeploymentEvent>
    {
        private readonly DeploymentMetricProducer deploymentMetricProducer;

        public IncrementDeploymentMetric(DeploymentMetricProducer deploymentMetricProducer)
        {
            this.deploymentMetricProducer = deploymentMetricProducer;
        }

        public async Task Handle(DeploymentEvent e, CancellationToken cancellationToken)
        {
            // Nothing here is asynchronous, so awaiting a completed task only keeps the async
            // signature.
            await Task.CompletedTask;

            // Event types other than succeeded and failed fall through both checks and are not
            // counted.
            if (e.EventType == DeploymentEventType.DeploySucceeded)
            {
                deploymentMetricProducer.SuccessfulDeployments.Add(1);
            }
            else if (e.EventType == DeploymentEventType.DeployFailed)
            {
                deploymentMetricProducer.FailedDeployments.Add(1);
            }
        }
    }
}
