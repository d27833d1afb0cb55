using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ServerTaskRestrictions
{
    public partial class SpaceTaskCreateRestriction<TServerTask>
    {
        /// <summary>The check SpaceTaskCreateRestriction holds, over this restriction's deployment targets.</summary>
        bool VerifyTargetRoleAccess(ISpacePartitionPrincipal principal, ReferenceCollection targetRoles,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds, IOctopusQueryExecutor queryExecutor)
            => SpaceTaskCreateRestriction.VerifyTargetRoleAccess(deploymentTargetDocumentStore, principal, targetRoles, environmentIds, queryExecutor);
    }
}
