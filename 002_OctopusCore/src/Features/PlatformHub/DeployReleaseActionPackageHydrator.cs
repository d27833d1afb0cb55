using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.PlatformHub;

public class DeployReleaseActionPackageHydrator : IDeployReleaseActionPackageHydrator
{
    private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

    public DeployReleaseActionPackageHydrator(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
    {
        this.feedDocumentStore = feedDocumentStore;
    }

    /// <summary>
    /// Points each deploy-release action's single package at the space's built-in project feed.
    /// </summary>
    public async Task Hydrate(IProcess process, SpaceId spaceId, CancellationToken cancellationToken)
    {
        //we don't want to query the feed unless we definitely need to
        var actions = process.GetAllResolvedActions().Where(a => a.ActionType == SpecialVariables.Action.DeployRelease.ActionTypeName).ToList();
        // No deploy-release actions means no feed lookup at all.
        if (actions.Count == 0)
            return;

        var octopusFeed = await GetOctopusProjectFeed(spaceId, cancellationToken);

        // Without a project feed in this space the packages keep their current feed reference.
        if (octopusFeed?.Id is null)
            return;

        foreach (var action in actions)
        {
            // Actions carrying zero or several packages are left untouched; SingleOrDefault throws
            // on several.
            var package = action.Packages.SingleOrDefault();
            if (package is not null) package.FeedIdOrName = octopusFeed.Id.ToFeedIdOrName();
        }
    }

    /// <summary>
    /// Queries with all permissions, so the lookup does not depend on the calling user's rights.
    /// </summary>
    private async Task<Feed?> GetOctopusProjectFeed(SpaceId spaceId, CancellationToken cancellationToken)
    {
        //this will ignore the IProcess.SpaceId on purpose; it is the space of the process template
        //and therefore not the correct match, the OctopusProject feed we should use is per space
        //since we have per space v. central repos when the process template was originally created
        return await feedDocumentStore.AsUserWithAllPermissions()
            .Query()
            .Where(s => s.SpaceId == spaceId && s.FeedType == FeedType.OctopusProject)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
