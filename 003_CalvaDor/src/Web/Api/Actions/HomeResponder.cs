/*
 * Answers the API root request with a RootResource holding application and version details plus a
 * set of links sorted by key. After a self link, links are gathered from the system, mixed-scope,
 * default-space and contributor providers. Space-scoped links are added only when a space flagged
 * as default exists. Finding that space needs a database query and, if one is found, a switch into
 * the default space context. The result is returned as JSON through a response registration made
 * once for the type.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Interfaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Versioning;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Documents;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;
using CalvaDor.Web.Routes.Api;
using CalvaDor.Web.Sitemap;

namespace CalvaDor.Web.Api.Actions
{
    public class HomeResponder : CustomActionResponder<HomeResponder>
    {
        private readonly IEnumerable<IHomeLinksContributor> homeLinksContributors;
        private readonly IInstallationIdProvider installationIdProvider;
        private readonly IOctopusRelationalStore relationalStore;
        private readonly ISpaceContextSwitcher spaceContextSwitcher;
        private readonly SystemHomeLinksProvider systemHomeLinksProvider;
        private readonly MixedScopeHomeLinksProvider mixedScopeHomeLinksProvider;
        private readonly HomeRoutes homeRoutes;

        public HomeResponder(IEnumerable<IHomeLinksContributor> homeLinksContributors,
            IInstallationIdProvider installationIdProvider,
            IOctopusRelationalStore relationalStore,
            ISpaceContextSwitcher spaceContextSwitcher,
            SystemHomeLinksProvider systemHomeLinksProvider,
            MixedScopeHomeLinksProvider mixedScopeHomeLinksProvider,
            HomeRoutes homeRoutes)
        {
            this.homeLinksContributors = homeLinksContributors;
            this.installationIdProvider = installationIdProvider;
            this.relationalStore = relationalStore;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.systemHomeLinksProvider = systemHomeLinksProvider;
            this.mixedScopeHomeLinksProvider = mixedScopeHomeLinksProvider;
            this.homeRoutes = homeRoutes;
        }

        /// <summary>
        /// No specific permission is required at the action level for this root endpoint.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var resource = new RootResource
            {
                Application = "Octopus Deploy",
                Version = OctopusApplication.Version.ToString(),
                ApiVersion = "3.0.0",
                InstallationId = installationIdProvider.GetInstallationId(),
                IsEarlyAccessProgram = OctopusApplication.SemanticVersionInfo.IsEarlyAccessProgram(),
                HasLongTermSupport = OctopusApplication.HasLongTermSupport
            };

            // Set up $self
            resource.Links = LinkCollection.Self(ResolveLink(homeRoutes.Index));
            
            // The chain is lazy except for DefaultSpace(), which runs its query here because it is
            // a method argument. The provider and contributor sequences are enumerated only when
            // OrderBy is iterated below.
            var links = systemHomeLinksProvider.SystemLinks
                .Concat(mixedScopeHomeLinksProvider.MixedScopeLinks)
                .Concat(SpaceLinks(DefaultSpace()))
                .Concat(LinksFromContributors());
            
            // Ordering by key gives the Links collection the same order whichever provider
            // supplied each link.
            foreach (var link in links.OrderBy(x=>x.Key))
            {
                resource.Links.Add(link.Key, link.Url);
            }

            return ResultRegistration.ReturnOctopusJson(this, resource);
        }

        /// <summary>
        /// Each contributor's key/value pairs are flattened into one sequence of ResourceLinks.
        /// This is evaluated again each time the sequence is enumerated.
        /// </summary>
        private IEnumerable<ResourceLink> LinksFromContributors()
        {
            return homeLinksContributors.SelectMany(c => c.GetLinksToContribute())
                .Select(l => new ResourceLink(l.Key, l.Value));
        }

        private IEnumerable<ResourceLink> SpaceLinks(Maybe<Space> defaultSpace)
        {
            // The found Space value itself is unused; only its presence decides anything. When it
            // is present, links come from a SpaceScopedHomeLinksProvider resolved inside the
            // default space partition. ToList materialises them before that context ends. With no
            // default space, an empty sequence is returned.
            return defaultSpace.SelectValueOr(s =>
                spaceContextSwitcher.PerformInSpaceContext<SpaceScopedHomeLinksProvider, IEnumerable<ResourceLink>>(
                    SpacePartitionsDefinition.DefaultSpace(), links => links.SpaceLinks.ToList()), Enumerable.Empty<ResourceLink>());
        }

        /// <summary>
        /// We briefly need to look for a default space always - as we need to know what links to return so that contributors can add their links to the default
        /// space.  Ideally we'd disable this for mixed scope - but we need some possibly null resolution to handle the typical single-space usage.
        /// </summary>
        private Maybe<Space> DefaultSpace()
        {
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Transaction | RetriableOperation.Select, "HomeResponder"))
            {
                // The query runs as a user with all permissions, so the caller's own access does
                // not limit the lookup. ToList runs the query, then SingleOrDefault gives null for
                // zero matches and throws if more than one space is flagged default.
                var defaultSpace = transaction.AsUserWithAllPermissions().Query<Space>()
                    .Where(s => s.IsDefault == true)
                    .ToList().SingleOrDefault();

                return (defaultSpace != null) ? defaultSpace.ToSome() : Maybe<Space>.None;
            }
        }

        /// <summary>
        /// Created once for the type and used by ExecuteRegistered to return the resource with a
        /// 200 OK status.
        /// </summary>
        private static readonly OctopusJsonRegistration<RootResource> ResultRegistration =
            RegisterReturnedResponse<RootResource>(HttpStatusCode.OK);
    }
}
