/*
 * Restriction on TModel that requires the SystemConfigurator permission for the checks gated by
 * its base class.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SystemConfiguratorsOnlyRestriction<TModel> : SpecificPermissionOnlyRestriction<TModel> where TModel : class
    {
        public SystemConfiguratorsOnlyRestriction() : base(Permission.SystemConfigurator)
        {
        }
    }
}
