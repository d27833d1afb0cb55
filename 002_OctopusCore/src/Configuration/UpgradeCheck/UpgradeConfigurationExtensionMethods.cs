/*
 * Maps an UpgradeConfiguration model to its API resource by copying its four fields and adding a
 * Self link.
 */
using Octopus.Core.Model.Configuration.Upgrade;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Configuration.UpgradeCheck
{
    static class UpgradeConfigurationExtensionMethods
    {
        public static UpgradeConfigurationResource ToUpgradeConfigurationResource(this UpgradeConfiguration model)
        {
            var resource = new UpgradeConfigurationResource
            {
                Id = model.Id,
                AllowChecking = model.AllowChecking,
                IncludeStatistics = model.IncludeStatistics,
                NotificationMode = model.NotificationMode
            };
            
            // The link is built from the singleton id constant rather than model.Id, so it always
            // points at the one upgrade configuration route.
            resource.Links.Add("Self", UrlTemplate.Resolve(Route.Api.ForSystem().UpgradeConfiguration.Template, new { id = UpgradeConfiguration.SingletonId }));

            return resource;
        }
    }
}
