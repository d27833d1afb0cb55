/*
 * Builds the API root document: product name, version, API schema version, installation id and
 * early-access flag, plus a self link and a sorted set of named links. The links come from three
 * fixed providers, from the default space if one exists, and from every injected
 * IHomeLinksContributor, which are awaited in turn on each request. The endpoint allows anonymous
 * callers, so all of this is returned without signing in.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.Core.Versioning;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Controllers.Home.LinkProviders;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Home;

public class HomeController : SystemScopedApiController
{
    /// <summary>
    /// Every registered contributor is asked for links on each call to Home. If there are none,
    /// nothing is added.
    /// </summary>
    readonly IEnumerable<IHomeLinksContributor> homeLinksContributors;
    readonly IInstallationIdProvider installationIdProvider;
    readonly IReadOnlyDocumentStore<Space, string> spaceStore;
    readonly ISpaceContextSwitcher spaceContextSwitcher;
    
    /// <summary>
    /// Read once when the type is initialised, then returned as ApiVersion in the root document.
    /// </summary>
    public static readonly string ApiVersion = ApiConstants.CurrentApiSchemaVersion;

    public HomeController(
        IEnumerable<IHomeLinksContributor> homeLinksContributors, 
        IInstallationIdProvider installationIdProvider,
        IReadOnlyDocumentStore<Space, string> spaceStore, 
        ISpaceContextSwitcher spaceContextSwitcher)
    {
        this.homeLinksContributors = homeLinksContributors;
        this.installationIdProvider = installationIdProvider;
        this.spaceStore = spaceStore;
        this.spaceContextSwitcher = spaceContextSwitcher;
    }

    [HttpGet("")]
    [AllowAnonymous]
    [SwaggerOperation(OperationId = "getHome", Description = "Returns a document describing the current CalvaDor and links to other parts of the API.")]
    public async Task<RootResource> Home(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        
        var result = new RootResource
        {
            Application = "Octopus Deploy",
            Version = OctopusApplication.VersionString,
            ApiVersion = ApiVersion,
            InstallationId = installationIdProvider.GetInstallationId(),
            IsEarlyAccessProgram = OctopusApplication.SemanticVersionInfo.IsEarlyAccessProgram(),
            Links = LinkCollection.Self(UrlTemplate.Resolve(Route.Api.ForSystem().Home.Index))
        };

        // SpaceLinks(DefaultSpace()) is an argument, so the space query runs here even though the
        // concatenation itself is lazy.
        var links = SystemHomeLinksProvider.SystemLinks
            .Concat(MixedScopeHomeLinksProvider.MixedScopeLinks)
            .Concat(SpaceLinks(DefaultSpace()));

        links = links.Concat(await LinksFromContributors(cancellationToken));

        // Sorting by key gives alphabetical output whatever the source of each link. OrderBy is
        // stable, so links that share a key keep their source order.
        foreach (var mavenLink in links.OrderBy(x => x.Key))
        {
            result.Links.Add(mavenLink.Key, mavenLink.Url);
        }

        return result;
    }

    /// <summary>
    /// Contributors are awaited one after another through the async sequence. Each one's key/value
    /// pairs are flattened into ResourceLinks and collected into a list. The token given to
    /// ToListAsync flows to each GetLinksToContribute call.
    /// </summary>
    async Task<IEnumerable<ResourceLink>> LinksFromContributors(CancellationToken cancellationToken)
    {
        return await homeLinksContributors.ToAsyncEnumerable().SelectMany(async (c, ct) =>
                (await c.GetLinksToContribute(ct)).AsEnumerable())
            .Select(l => new ResourceLink(l.Key, l.Value)).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// When there is no default space this returns an empty list, so the root document carries no
    /// space-scoped links.
    /// </summary>
    List<ResourceLink> SpaceLinks(Space? defaultSpace)
    {
        return defaultSpace != null
            ? SpaceScopedHomeLinksProvider.GetSpaceLinks(defaultSpace.Id.ToSpaceId()).ToList()
            : [];
    }

    /// <summary>
    /// Queries through AsUserWithAllPermissions. SingleOrDefault expects at most one space flagged
    /// as default, and SpaceLinks handles a null result.
    /// </summary>
    Space? DefaultSpace() => this.spaceStore.AsUserWithAllPermissions().Query().SingleOrDefault(s => s.IsDefault == true);
}
