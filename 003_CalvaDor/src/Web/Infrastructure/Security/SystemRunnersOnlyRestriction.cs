/*
 * Restriction on TModel that requires the SystemRunner permission for the checks gated by its base
 * class.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SystemRunnersOnlyRestriction<TModel> : SpecificPermissionOnlyRestriction<TModel> where TModel : class
    {
        public SystemRunnersOnlyRestriction() : base(Permission.SystemRunner)
        {
        }
    }
}
