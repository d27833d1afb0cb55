/*
 * Fills the computed parts of a SpaceResource from a Space: the members of the space's generated
 * space manager team, the ids of every team that holds the space manager role there, and links to
 * the space's API entry, space home, web page and logo.
 */
using Octopus.Core.Model.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Routes;

namespace CalvaDor.Web.Mapping
{
    public class SpaceResourceEnricher : IResourceEnricher<SpaceResource, Space>
    {
        private readonly AllRoutes allRoutes;
        private readonly SpaceManagerTeams spaceManagerTeams;

        public SpaceResourceEnricher(AllRoutes allRoutes, 
            SpaceManagerTeams spaceManagerTeams)
        {
            this.allRoutes = allRoutes;
            this.spaceManagerTeams = spaceManagerTeams;
        }

        public void EnrichResource(Space model, SpaceResource resource)
        {
            // Throws ResourceNotFoundException when the space has no generated manager team, so
            // enriching such a space fails instead of leaving the member list empty.
            var spaceManagersTeam = spaceManagerTeams.GetGeneratedSpaceManagerTeamFor(model);
            resource.SpaceManagersTeamMembers = spaceManagersTeam.MemberUserIds;

            resource.SpaceManagersTeams = spaceManagerTeams.GetAllSpaceManagerTeamIdsFor(model);
            
            // The Logo link carries a version value that CacheBuster.MakeKey builds from the
            // space's LogoAttachmentKey.
            resource.Links = LinkCollection
                .Self(UrlTemplate.Resolve(allRoutes.Api.Spaces.Get, new { ID = model.Id }))
                .Add("SpaceHome",
                    UrlTemplate.Resolve(allRoutes.Api.SpaceHome.Get, new { spaceId = model.Id }))
                .Add("Web",
                    UrlTemplate.Resolve(allRoutes.Web.Spaces.Show, new { ID = model.Id }))
                .Add("Logo",
                    UrlTemplate.Resolve(allRoutes.Api.Spaces.Logo, new { id = model.Id, version = CacheBuster.MakeKey(model.LogoAttachmentKey) }));
        }
    }
}
