/*
 * Handles Let's Encrypt at system scope: it answers the anonymous HTTP challenge for a token, and
 * reads or updates the stored Let's Encrypt configuration.
 */
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LetsEncryptNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// An empty module path puts these routes at the site root, which is why the configuration
        /// routes spell out "api/" themselves.
        /// </summary>
        public override string ModulePath { get; } = "";

        public LetsEncryptNancyModule() : base(RouteScoping.System)
        {
            // The doubled braces in the interpolated string produce a literal {token} capture
            // after the challenge prefix; anonymous access is required because the challenge is
            // fetched from outside without credentials.
            Get[$"{WellKnownUrl.LetsEncryptChallengePrefix}/{{token}}"] = () => this.CustomAction<LetsEncryptHttpChallengeResponder>()
                .WithDescription("Returns the computed HTTP challenge for a given token")
                .AllowAnonymousAccess();

            Get["api/letsencryptconfiguration"] = () => this.CustomAction<LetsEncryptConfigurationGetAction>().WithDescription("Returns the current Let's Encrypt configuration");

            Put["api/letsencryptconfiguration"] = () => this.CustomAction<LetsEncryptConfigurationResource, LetsEncryptConfigurationUpdateAction>().WithDescription("Updates the Let's Encrypt configuration used by the CalvaDor.");
        }
    }
}
