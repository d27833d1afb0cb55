/*
 * Hides Docker feeds whenever the Docker feature is switched off, checking at each stage a feed
 * passes through. It drops them from returned lists and adds a condition that excludes them from
 * queries. It also sets a not-found veto on the rule context when a Docker feed is loaded or about
 * to be stored. The feature settings are read through the Transaction property on first use and
 * then cached, so Transaction must be set before any rule method runs.
 */
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Features;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class DockerFeedRequireseDockerEnabledRule: IFilterListRule<FeedResource>, ILoadRule, IQueryRule, IPersistenceRule
    {
        FeaturesConfiguration features;

        /// <summary>
        /// On first access this loads the singleton settings record, and later accesses reuse the
        /// field, so a toggle change during this instance's lifetime is not picked up.
        /// </summary>
        FeaturesConfiguration Features => features ?? (features = Transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId));
        
        public IRelationalTransaction Transaction { get; set; }
        
        public void Filter(IList<FeedResource> feeds, ISpecialRuleContext context)
        {
            // Enumerable.Reverse buffers the list before yielding, so Remove can be called on the
            // list without disturbing the loop.
            foreach (var feed in ((IEnumerable<FeedResource>) feeds).Reverse())
            {
                if (feed.FeedType==FeedType.Docker && !Features.IsDockerEnabled)
                {
                    feeds.Remove(feed);
                }
            }
        }

        public string Description => "Filters docker feeds out when the Docker feature toggle is not enabed.";
        
        public IQueryBuilder<TModel> Customize<TModel>(IQueryBuilder<TModel> query, ISpecialRuleContext context) where TModel : class
        {
            if (Features.IsDockerEnabled)
                return query;
            return query.Where($"FeedType <> '{FeedType.Docker}'");
        }

        public bool InvalidatesETag => false;
        
        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            if (((Core.Model.Feed.Feed) model).FeedType == FeedType.Docker && !Features.IsDockerEnabled)
            {
                context.VetoResponse = ErrorResponse.NotFound("Unable to load Docker feed as the Docker feature is not enabled.");
            }
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            if (((Core.Model.Feed.Feed) model).FeedType == FeedType.Docker && !Features.IsDockerEnabled)
            {
                context.VetoResponse = ErrorResponse.NotFound("Unable to load Docker feed as the Docker feature is not enabled.");
            }            
        }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }
    }
}
