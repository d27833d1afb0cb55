/*
 * Restriction that lets only holders of the ConfigureSystem permission create, update or delete
 * this model type.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OnlySystemConfiguratorsCanModifyDataRestriction<TModel> : OnlySpecificPermissionHoldersCanModifyDataRestriction<TModel> where TModel : class
    {
        public OnlySystemConfiguratorsCanModifyDataRestriction() : base(Permission.ConfigureSystem)
        {
        }
    }
}
