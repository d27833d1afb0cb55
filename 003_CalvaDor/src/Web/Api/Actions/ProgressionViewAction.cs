/*
 * Returns a progression for the given id as JSON. The route id and the current single-partition
 * principal are passed to ProgressionViewActionController.GetReleaseProgression, and its result is
 * sent with a 200 status.
 */
using Nancy;
using Octopus.Core;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ProgressionViewAction : CustomActionWithIdResponder<ProgressionViewAction>
    {
        private readonly ProgressionViewActionController controller;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public ProgressionViewAction(
            ProgressionViewActionController controller, 
            ISinglePartitionPrincipal singlePartitionPrincipal
            )
        {
            this.controller = controller;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        private static readonly OctopusJsonRegistration<ProgressionResource> progressionRegistration = RegisterReturnedResponse<ProgressionResource>(HttpStatusCode.OK);

        /// <summary>
        /// Uses the default Permission value rather than a named permission, the same as the
        /// performance configuration read action.
        /// </summary>
        protected override Permission ActionLevelPermission => default(Permission);

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // Nothing here checks the id; it goes to the controller unchanged, together with the
            // principal.
            return progressionRegistration.ReturnOctopusJson(this, controller.GetReleaseProgression(id, singlePartitionPrincipal));
        }
    }
}
