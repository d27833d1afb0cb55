/*
 * Builds space-scoped URI templates for account endpoints and carries the Azure route set, so
 * account-specific Azure lookups are reached from the same object.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class AccountRoutes : SpaceScopedRoutes
    {
        public AccountRoutes(Lazy<ISpecificSpacePartition> spacePartition, AzureRoutes azureRoutes) : base(spacePartition)
        {
            Azure = azureRoutes;
        }

        public string Template => Route("accounts{/id}{?skip,take,ids,partialName,accountType}");
        public string Index => Route("accounts{?skip,take,ids,partialName,accountType}");

        public string Get => Route("accounts/{id}");
        public string Usages => Route("accounts/{id}/usages");
        public string PublicKey => Route("accounts/{id}/pk");

        /// <summary>
        /// Set once by the constructor; every template on it sits under accounts/{id}.
        /// </summary>
        public AzureRoutes Azure { get; }
    }
}
