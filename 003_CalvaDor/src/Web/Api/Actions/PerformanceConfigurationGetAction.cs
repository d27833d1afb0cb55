/*
 * Serves the stored performance configuration as JSON. ExecuteRegistered loads the single
 * PerformanceConfiguration document keyed "performance" through the injected transaction, then
 * converts it to a PerformanceConfigurationResource and returns it with a 200 status.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class PerformanceConfigurationGetAction : CustomActionResponder<PerformanceConfigurationGetAction>
    {
        private readonly IRelationalTransaction transaction;

        public PerformanceConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        private static readonly OctopusJsonRegistration<PerformanceConfigurationResource> ResultRegistration = RegisterReturnedResponse<PerformanceConfigurationResource>(HttpStatusCode.OK);

        /// <summary>
        /// Uses the default Permission value rather than a named permission such as the
        /// AdministerSystem required by the update action.
        /// </summary>
        protected override Permission ActionLevelPermission => default(Permission);

        protected override IResponseProvider ExecuteRegistered()
        {
            var config = transaction.LoadRequired<PerformanceConfiguration>("performance");
            return ResultRegistration.ReturnOctopusJson(this, config.ConvertTo<PerformanceConfigurationResource>());
        }
    }
}
