// Stand-in for the Jira issue-tracker integration (an outside service, which is not rebuilt): a plain Autofac module that
// registers only the change request publisher the deployment step asks for, so the server runs without the integration.
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace CalvaDor.Extensibility.JiraIntegration;

/// <summary>Registers the change request publisher.</summary>
public class JiraIntegrationExtension : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<JiraServiceDeskChangeRequestPublisher>().As<IJiraServiceDeskChangeRequestPublisher>().InstancePerDependency();
    }
}

/// <summary>
/// Without the integration no change request can be raised, so the step fails with that reason.
/// </summary>
public class JiraServiceDeskChangeRequestPublisher : IJiraServiceDeskChangeRequestPublisher
{
    public Task<JiraDeploymentPublishResult> Execute(DeploymentId deploymentId, string serviceId, CancellationToken cancellationToken)
        => Task.FromResult(new JiraDeploymentPublishResult(null, null, null, null,
            $"No Jira Service Desk change request was raised for {deploymentId} (service {serviceId}): the Jira integration is not installed on this server."));
}
