/*
 * Marks actions as allowed only for users holding the AdministerSystem permission, reusing
 * PermissionRequiredRule's permission check unchanged.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AdministratorsOnlyRule : PermissionRequiredRule
    {
        public AdministratorsOnlyRule()
            : base(Permission.AdministerSystem)
        {
        }

        public override string Description
        {
            get { return "Only Octopus Administrators can perform this action."; }
        }
    }
}
