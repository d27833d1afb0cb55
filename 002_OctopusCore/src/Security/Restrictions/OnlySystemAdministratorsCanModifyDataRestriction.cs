/*
 * Uses the fixed-permission base with AdministerSystem, so creating, updating or deleting TModel
 * requires that permission.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions
{
    public class OnlySystemAdministratorsCanModifyDataRestriction<TModel> : OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> where TModel : class
    {
        public OnlySystemAdministratorsCanModifyDataRestriction() : base(Permission.AdministerSystem)
        {
        }
    }
}
