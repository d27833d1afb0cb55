/*
 * Answers a request for built-in package feed statistics. It reads the figures from the package
 * repository and returns them as JSON with a self link to the feed status route. The statically
 * registered result declares the OK response type that ExecuteRegistered returns. The action
 * requires no permission.
 */
using Nancy;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Api.CustomResponses;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NuGet
{
    public class BuiltInFeedStatsResponder : CustomActionResponder<BuiltInFeedStatsResponder>
    {
        /// <summary>
        /// Created once per type and shared by every instance; ExecuteRegistered uses it to build
        /// the registered OK JSON response.
        /// </summary>
        static readonly OctopusJsonRegistration<BuiltInFeedStatsResource> resultRegistration = RegisterReturnedResponse<BuiltInFeedStatsResource>(HttpStatusCode.OK);

        readonly IBuiltInPackageRepository repository;
        readonly FeedRoutes feedRoutes;

        public BuiltInFeedStatsResponder(IBuiltInPackageRepository repository, FeedRoutes feedRoutes)
        {
            this.repository = repository;
            this.feedRoutes = feedRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // Only TotalPackages is copied from the statistics into the resource.
            var stats = repository.GetStatistics();

            return resultRegistration.ReturnOctopusJson(this, new BuiltInFeedStatsResource()
            {
                TotalPackages = stats.TotalPackages,
                Links = Data.Model.LinkCollection.Self(feedRoutes.BuiltInStatus)
            });
        }
    }
}
