/*
 * Uses the fixed-permission base with ConfigureServer, so creating, updating or deleting TModel
 * requires that permission.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions
{
    public class OnlySystemConfiguratorsCanModifyDataRestriction<TModel> : OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> where TModel : class
    {
        public OnlySystemConfiguratorsCanModifyDataRestriction() : base(Permission.ConfigureServer)
        {

        }
    }
}
