/*
 * Produces URI templates for account endpoints under the API root, each prefixed with the space id
 * when the injected builder carries one.
 */
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Routes.Api
{
    public readonly struct AccountRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public AccountRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Template merges Index and Get: with no id the optional {/id} expansion drops out,
        /// leaving the list form with its query options.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("accounts{/id}{?skip,take,ids,partialName,accountType}");
        public string Index => routeBuilder.RouteForApi("accounts{?skip,take,ids,partialName,accountType}");
        public string Get => routeBuilder.RouteForApi("accounts/{id}");
        public string Usages => routeBuilder.RouteForApi("accounts/{id}/usages");
        public string PublicKey => routeBuilder.RouteForApi("accounts/{id}/pk");

        /// <summary>
        /// Route lets callers pass a template not listed here while keeping the same API root and
        /// space prefix.
        /// </summary>
        public string Route(string template) => routeBuilder.RouteForApi(template);

        /// <summary>
        /// Hands the same builder on, so the Azure routes share this space scope.
        /// </summary>
        public AzureRoutes Azure => new(routeBuilder);
    }
}
