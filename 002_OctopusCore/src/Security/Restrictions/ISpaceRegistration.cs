/*
 * Declares the registration contract for space-level restrictions, which extends
 * IRestrictionRegistration.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Startup;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions
{
    public interface ISpaceRegistration : IRestrictionRegistration
    {
        /// <summary>
        /// Declared with new, so when called through this interface it hides any same-named member
        /// inherited from IRestrictionRegistration.
        /// </summary>
        new IEnumerable<ScopedPermission> GetApplicableScopedPermissions();
    }
}
