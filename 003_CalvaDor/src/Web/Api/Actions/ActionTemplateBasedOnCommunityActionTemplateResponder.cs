/*
 * Looks up the action template in the requested space whose community-template link equals the
 * route id, and returns it as an ActionTemplateResource or as a not-found response. The space
 * comes from the optional spaceId parameter, and the query runs on the transaction injected
 * through the constructor.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplateBasedOnCommunityActionTemplateResponder : CustomActionWithIdResponder<ActionTemplateBasedOnCommunityActionTemplateResponder>
    {
        static readonly OctopusJsonRegistration<ActionTemplateResource> ResourceResponse = RegisterReturnedResponse<ActionTemplateResource>(Nancy.HttpStatusCode.OK);
        static readonly NotFoundRegistration NotFoundResponse = RegisterNotFound();
        static readonly ParameterProperty<string> spaceIdParameter = RegisterParameter<string>("spaceId", "ID of the space", false);
        readonly IOctopusRelationalTransaction transaction;

        public ActionTemplateBasedOnCommunityActionTemplateResponder(IOctopusRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var spacePartitions = SpaceRequestParameterConvention.ResolveSpacePartitionsDefinition(spaceIdParameter.GetValue(this));
            // SingleOrDefault over the streamed results gives null when no template in the space
            // links to this community id, and throws if more than one does.
            var actionTemplate = transaction
                .ForSpaceContext(spacePartitions)
                .Query<ActionTemplate>()
                .Where(x => x.CommunityActionTemplateId == id)
                .Stream()
                .SingleOrDefault();
            if (actionTemplate == null)
                return NotFoundResponse.Response();
            // The stored model is converted to its API resource shape before it is serialized.
            return ResourceResponse.ReturnOctopusJson(this, actionTemplate.ConvertTo<ActionTemplateResource>());
        }

        /// <summary>
        /// No action-level permission is demanded; the query runs with the caller's permissions in
        /// the resolved space.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;
    }
}
