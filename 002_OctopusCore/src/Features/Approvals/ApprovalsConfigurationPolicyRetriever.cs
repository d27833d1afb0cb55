using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Approvals
{
    /// <summary>
    /// The program keeps approval policies only as tag-matched ApprovalPolicy documents; nothing configures
    /// a policy directly for a project and environment, so there is none to return and
    /// ApprovalPolicyResolver goes on to the tag-matched policies.
    /// </summary>
    public class ApprovalsConfigurationPolicyRetriever : IApprovalsConfigurationPolicyRetriever
    {
        public Task<ResultantApprovalPolicy> GetConfiguredApprovalPolicy(ProjectId projectId, DeploymentEnvironmentId? environmentId, CancellationToken cancellationToken)
        {
            return Task.FromResult<ResultantApprovalPolicy>(null!);
        }
    }
}
