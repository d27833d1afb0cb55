/*
 * Builds space-scoped Azure lookup templates that all hang off an account id; AccountRoutes
 * exposes an instance as its Azure property.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class AzureRoutes : SpaceScopedRoutes
    {
        public AzureRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }
        public string StorageAccounts => Route("accounts/{id}/storageAccounts");
        public string WebSites => Route("accounts/{id}/websites");
        /// <summary>
        /// Slots need the resource group and web site name as path segments in addition to the
        /// account id.
        /// </summary>
        public string WebSiteSlots => Route("accounts/{id}/{resourceGroupName}/websites/{webSiteName}/slots");
        public string ResourceGroups => Route("accounts/{id}/resourceGroups");
    }
}
