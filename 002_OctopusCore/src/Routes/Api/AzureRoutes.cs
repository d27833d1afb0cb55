/*
 * Supplies Azure lookups nested under an account, reached through AccountRoutes.Azure, which
 * passes on the account routes' builder.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct AzureRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public AzureRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string StorageAccounts => routeBuilder.RouteForApi("accounts/{id}/storageAccounts");
        public string WebSites => routeBuilder.RouteForApi("accounts/{id}/websites");

        /// <summary>
        /// {resourceGroupName} sits between the account id and websites, so slots are addressed per
        /// resource group and per site.
        /// </summary>
        public string WebSiteSlots =>
            routeBuilder.RouteForApi("accounts/{id}/{resourceGroupName}/websites/{webSiteName}/slots");

        public string ResourceGroups => routeBuilder.RouteForApi("accounts/{id}/resourceGroups");
    }
}
