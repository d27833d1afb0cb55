/*
 * Exposes the SMTP email settings at system scope through one path. GET reads them through one
 * custom action and PUT writes them through another, and both use the SMTP configuration resource
 * type.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{
    public class SmtpConfigurationNancyModule : OctopusNancyModule
    {
        public SmtpConfigurationNancyModule() : base(RouteScoping.System)
        {
            Get["/smtpconfiguration"] = () =>
                this.CustomAction<SmtpConfigurationResource, SmtpConfigurationGetAction>()
                    .WithDescription("Gets information about the SMTP (email) settings in use by the CalvaDor.");

            Put["/smtpconfiguration"] = () =>
                this.CustomAction<SmtpConfigurationResource, SmtpConfigurationUpdateAction>()
                    .WithDescription("Updates the SMTP settings used by the CalvaDor.");
        }
    }
}
