/*
 * Registers the Configuration MVC area so that URLs under configuration/ reach its controllers,
 * defaulting to the Overview controller's Index action.
 */
using System.Web.Mvc;
using Octopus.Portal.Application.Routing;

namespace Octopus.Portal.Areas.Configuration
{
    public class ConfigurationAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Configuration";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // So configuration/feeds/edit/x reaches the Feeds controller's Edit action with id x,
            // and the id may be left off.
            context.MapRouteLowercase(
                "Configuration_default",
                "configuration/{controller}/{action}/{id}",
                new { controller = "Overview", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
