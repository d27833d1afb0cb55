/*
 * Answers an external user search by passing the partialName query value to every registered
 * ICanSearchExternalUsers and returning all their results in one JSON resource, one entry per
 * searcher in enumeration order. Every searcher gets the same cancellation token, which fires one
 * minute after the search starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserExternalSearchAction : CustomActionResponder<UserExternalSearchAction>
    {
        private readonly IEnumerable<ICanSearchExternalUsers> userSearchers;

        public UserExternalSearchAction(IEnumerable<ICanSearchExternalUsers> userSearchers)
        {
            this.userSearchers = userSearchers;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            var name = (string) Request.Query["partialName"];
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(1)))
            {
                // ToArray runs every search before the using block disposes the token source. A
                // lazy Select would run later, during serialization. A missing partialName reaches
                // Search as null.
                var results = userSearchers.Select(p => p.Search(name, cts.Token)).ToArray();

                return Response.AsOctopusJson(new UserExternalSearchActionResource {Results = results});
            }
        }
    }

    public class UserExternalSearchActionResource : Resource
    {
        public ExternalUserLookupResult[] Results { get; set; }
    }
}
