/*
 * Resolves the resultant approval policy for a project in a given environment.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Approvals
{
    public interface IApprovalPolicyResolver
    {
        Task<ResultantApprovalPolicy> Resolve(Project project, DeploymentEnvironmentBase environment, CancellationToken ct);
    }
}
