/*
 * An operation permission subclass that adds nothing of its own, so its behaviour comes wholly
 * from OperationPermission.
 */
using Octopus.Core.Features;
using Octopus.Core.Model.Security;
using Octopus.Core.Security;
using CalvaDor.Web.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class RequireAdministratorPermission : OperationPermission
    {
        public RequireAdministratorPermission()
        {
        }
    }
}
