/*
 * Adds details about one deployment action to the analytics event for a deployment. It returns no
 * value, so any change is made to the event passed in.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.Enhancers;

public interface IEnhanceStepDeploymentEvent
{
    Task Enhance(Deployment deployment, BehaviouralAnalyticsEvent analyticsEvent, DeploymentAction deploymentAction, CancellationToken cancellationToken);
}
