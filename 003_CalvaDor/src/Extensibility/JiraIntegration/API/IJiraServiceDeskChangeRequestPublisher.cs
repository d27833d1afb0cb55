using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Extensibility.JiraIntegration.API;

/// <summary>
/// Publishes a deployment to Jira Service Desk as a change request for the given service, and
/// reports what Jira answered.
/// </summary>
public interface IJiraServiceDeskChangeRequestPublisher
{
    Task<JiraDeploymentPublishResult> Execute(DeploymentId deploymentId, string serviceId, CancellationToken cancellationToken);
}
