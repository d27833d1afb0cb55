/*
 * Limits system documents of any class type to principals holding AdministerSystem, through the
 * fixed-permission base restriction.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions
{
    public class SystemAdministratorsOnlyRestriction<TModel> : SpecificSystemPermissionOnlyRestrictionForSystemDocument<TModel> where TModel : class
    {
        public SystemAdministratorsOnlyRestriction() : base(Permission.AdministerSystem)
        {
        }
    }
}
