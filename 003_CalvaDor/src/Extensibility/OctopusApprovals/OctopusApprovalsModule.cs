// Stand-in for the approvals service integration (an outside service, which is not rebuilt): a plain Autofac module that registers
// only the retriever of the policies that service configures, so the server runs without it.
using Autofac;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Features.Approvals;

namespace CalvaDor.Extensibility.OctopusApprovals;

/// <summary>Registers the configured-policy retriever.</summary>
public class OctopusApprovalsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ApprovalsConfigurationPolicyRetriever>().As<IApprovalsConfigurationPolicyRetriever>().InstancePerLifetimeScope();
    }
}

/// <summary>
/// Without the approvals service no policy is configured directly for a project and environment, so the
/// resolver goes on to the tag-matched approval policies.
/// </summary>
public class ApprovalsConfigurationPolicyRetriever : IApprovalsConfigurationPolicyRetriever
{
    public Task<ResultantApprovalPolicy> GetConfiguredApprovalPolicy(ProjectId projectId, DeploymentEnvironmentId? environmentId, CancellationToken cancellationToken)
        => Task.FromResult<ResultantApprovalPolicy>(null!);
}
