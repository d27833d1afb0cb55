/*
 * Retrieves the configured approval policy for a project as a resultant policy. The environment id
 * is optional.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Approvals
{
    public interface IApprovalsConfigurationPolicyRetriever
    {
        Task<ResultantApprovalPolicy> GetConfiguredApprovalPolicy(ProjectId projectId, DeploymentEnvironmentId? environmentId, CancellationToken cancellationToken);
    }
}
