/*
 * Answers a request for one actor's description. The route id is turned back into an actor ID and
 * matched, ignoring case, against the activity space's actor descriptions. The match is returned
 * as JSON.
 */
using System.Linq;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web;
using Pipefish.Diagnostics;
using Octopus.Platform.Web.Api;
using Nancy;
using Pipefish.Hosting;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class RawActorResponder : CustomActionResponder<RawActorResponder>
    {
        private readonly ActivitySpace activitySpace;

        public RawActorResponder(ActivitySpace activitySpace)
        {
            this.activitySpace = activitySpace;
        }

        protected override Response Execute()
        {
            string id = (string)Parameters.id;
            // A null, empty or whitespace id stops here with a 400.
            if (string.IsNullOrWhiteSpace(id))
                return ErrorResponse.BadRequest("No ID was provided.");

            // For example, "serveractivities-a-plus-b-at-c" becomes "a-plus-b-at-c", then
            // "a-plus-b@c", then "a+b@c".
            string actorId = id.Replace("serveractivities-", "").Replace("-at-", "@").Replace("-plus-", "+");

            // SingleOrDefault throws if more than one description matches.
            var actor = activitySpace.GetActorDescriptions().SingleOrDefault(d => d.Id.Value.Equals(actorId, System.StringComparison.OrdinalIgnoreCase));
            if (actor == null)
                throw new ResourceNotFoundException(id);

            return Response.AsOctopusJson(actor);
        }
    }
}
