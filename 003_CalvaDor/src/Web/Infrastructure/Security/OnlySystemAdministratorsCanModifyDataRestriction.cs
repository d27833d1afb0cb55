/*
 * Restriction that lets only holders of the AdministerSystem permission create, update or delete
 * this model type.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OnlySystemAdministratorsCanModifyDataRestriction<TModel> : OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> where TModel : class
    {
        public OnlySystemAdministratorsCanModifyDataRestriction() : base(Permission.AdministerSystem)
        {
        }
    }
}
