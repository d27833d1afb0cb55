/*
 * Gives read-only JSON access to the configured package feeds. It lists every feed or returns one
 * feed by id, each turned into a FeedResource.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Services;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;
using Raven.Client;
using NuGet;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors, OctopusAuthorize]
    public class FeedsController : OctopusController
    {
        private readonly IDocumentSession session;
        /// <summary>
        /// Package repository factory supplied by the constructor.
        /// </summary>
        private readonly IPackageRepositoryFactory packageRepositoryFactory;


        public FeedsController(IDocumentSession session, IPackageRepositoryFactory packageRepositoryFactory)
        {
            this.session = session;
            this.packageRepositoryFactory = packageRepositoryFactory;
        }

        public JsonNetResult Index()
        {
            // Every feed is returned at once; this list takes no paging arguments.
            var feeds = session.Query<Core.Model.Feed>().ToList();
            return JsonNet(feeds.Select(f => FeedResource.CreateFrom(f)));
        }

        public JsonNetResult Get(string id)
        {
            var feed = session.Load<Core.Model.Feed>(id);
            return JsonNet(FeedResource.CreateFrom(feed));
        }
    }
}
