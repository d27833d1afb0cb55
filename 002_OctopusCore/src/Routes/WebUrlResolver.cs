/*
 * Turns ids into UI links: each method takes the web routes for a given space through
 * Route.Web.ForSpace, picks a Show template, and passes it to UrlTemplate.Resolve with an
 * anonymous object whose id property supplies the value.
 */
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Routes
{
    /// <summary>
    /// Built up over time to cater for different scenarios
    /// </summary>
    public static class WebUrlResolver
    {
        /// <summary>
        /// The deployment id struct itself is passed, while ResolveReleaseWebUrl passes
        /// releaseId.Value; how each becomes text is left to UrlTemplate.Resolve.
        /// </summary>
        public static string ResolveDeploymentWebUrl(SpaceId spaceId, DeploymentId deploymentId) =>
            UrlTemplate.Resolve(Route.Web.ForSpace(spaceId).Deployments.Show, new {id = deploymentId});

        public static string ResolveProjectWebUrl(SpaceId spaceId, ProjectId projectId) =>
            UrlTemplate.Resolve(Route.Web.ForSpace(spaceId).Projects.Show, new {id = projectId});

        public static string ResolveReleaseWebUrl(SpaceId spaceId, ReleaseId releaseId) =>
            UrlTemplate.Resolve(Route.Web.ForSpace(spaceId).Releases.Show, new {id = releaseId.Value});

        /// <summary>
        /// Run ids arrive as plain strings and are passed on as given.
        /// </summary>
        public static string ResolveRunbookRunWebUrl(SpaceId spaceId, string runbookRunId) =>
            UrlTemplate.Resolve(Route.Web.ForSpace(spaceId).RunbookRuns.Show, new {id = runbookRunId});

        /// <summary>
        /// The releaseId argument fills the subscription template's {id}.
        /// </summary>
        public static string ResolveSubscriptionWebUrl(SpaceId spaceId, string releaseId) =>
            UrlTemplate.Resolve(Route.Web.ForSpace(spaceId).Subscriptions.Show, new {id = releaseId});
    }
}
