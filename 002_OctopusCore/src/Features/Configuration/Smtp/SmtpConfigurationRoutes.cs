/*
 * Supplies the two API route strings for SMTP configuration, both built by a default RouteBuilder
 * from paths under smtpconfiguration.
 */
using Octopus.Core.Routes;

namespace Octopus.Core.Features.Configuration.Smtp
{
    public readonly struct SmtpConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SmtpConfigurationRoutes()
        {
            routeBuilder = default;
        }

        public string Template => routeBuilder.RouteForApi("smtpconfiguration");
        public string IsConfigured => routeBuilder.RouteForApi("smtpconfiguration/isconfigured");
    }
}
