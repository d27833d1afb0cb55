/*
 * Gives browser-side caching by building an ETag from the latest identity value of the Event table
 * and the principal Id. Before answers Not Modified when the request already carries that ETag.
 * After writes the same key into the response header. The key lives in a field, so After depends
 * on Before having run on the same instance. Nothing is set when browser caching is turned off.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class EventBasedETagCacheRule : IBeforeRule, IAfterRule
    {
        string expectedKey;

        public string Description
        {
            get { return "Provides naieve browser-side caching by using the latest EventId + User as an Etag"; }
        }

        public IRelationalTransaction Transaction { get; set; }

        public void After(Response result, ISpecialRuleContext context)
        {
            if (!string.IsNullOrEmpty(expectedKey))
            {
                // we just set the state key for validation on the way back, no need for concurrency checking
                result.Headers[ApiConstants.OctopusCacheETag] = expectedKey;
            }
        }

        public void Before(ISpecialRuleContext context)
        {
            var features = Transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);
            // Returning here leaves expectedKey unset, so After adds no header.
            if (!features.IsBrowserCachingEnabled)
                return; 

            // IDENT_CURRENT gives the last identity issued for the Event table, so any new event
            // changes the key.
            var latestEvent = Transaction.ExecuteScalar<long>("SELECT IDENT_CURRENT ('Event')");

            expectedKey = GenerateKey(context.Principal, latestEvent);

            // Any header value equal to the key counts as a match.
            if (context.Request.Headers[ApiConstants.OctopusCacheETag].Any(expectedKey.Equals))
            {
                context.VetoResponse = ETagHelper.NotModified();
            }
        }

        string GenerateKey(IOctopusPrincipal principal, long lastOccuredEvent)
        {
            // Example: latest event 1500 and principal Id "users-1" give "1500users-1"; there is
            // no separator between the two parts.
            return $"{lastOccuredEvent}{principal.Id}";
        }
    }
}
