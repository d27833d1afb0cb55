/*
 * Two restrictions that require ConfigureServer: one for space documents, checked on the switched
 * system principal, and one for system documents, checked directly.
 */
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// NoApplicableSpacePermissions lets SpaceDocumentRestrictionRegistration accept this type
    /// while reporting no space-scoped permissions for it.
    /// </summary>
    [NoApplicableSpacePermissions]
    public class SystemConfiguratorsOnlyRestrictionForSpaceDocument<TModel> : SpecificSystemPermissionOnlyRestrictionForSpaceDocument<TModel> where TModel : class
    {
        public SystemConfiguratorsOnlyRestrictionForSpaceDocument() : base(Permission.ConfigureServer)
        {
        }
    }

    public class SystemConfiguratorsOnlyRestrictionForSystemDocument<TModel> : SpecificSystemPermissionOnlyRestrictionForSystemDocument<TModel> where TModel : class
    {
        public SystemConfiguratorsOnlyRestrictionForSystemDocument() : base(Permission.ConfigureServer)
        {
        }
    }
}
