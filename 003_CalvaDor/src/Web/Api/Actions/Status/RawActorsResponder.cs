/*
 * Returns every actor description the activity space reports, serialized as JSON, with no filter
 * or paging.
 */
using Octopus.Client.Model;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Nancy;
using Pipefish.Diagnostics;
using Pipefish.Hosting;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class RawActorsResponder : CustomActionResponder<RawActorsResponder>
    {
        private readonly ActivitySpace activitySpace;

        public RawActorsResponder(ActivitySpace activitySpace)
        {
            this.activitySpace = activitySpace;
        }

        protected override Response Execute()
        {
            // Each request reads the descriptions afresh from the activity space.
            var actors = activitySpace.GetActorDescriptions();
            return Response.AsOctopusJson(actors);
        }
    }
}
