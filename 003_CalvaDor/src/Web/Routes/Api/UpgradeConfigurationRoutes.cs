/*
 * Gives the single system-level route ~/api/upgradeconfiguration, with no parameters.
 */
namespace CalvaDor.Web.Routes.Api
{
    public class UpgradeConfigurationRoutes : SystemRoutes
    {
        public string Template => Route("upgradeconfiguration");
    }
}
