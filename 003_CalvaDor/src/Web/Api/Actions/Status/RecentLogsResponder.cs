/*
 * Pages through the in-memory recent log entries for administrators, newest first, with optional
 * skip, take and includeDetail query parameters. It converts each entry to an ActivityLogElement
 * before sorting and paging.
 */
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Properties;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class RecentLogsResponder : CustomActionResponder<RecentLogsResponder>
    {
        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override Response Execute()
        {
            // With no parameters, skip is 0 and take is int.MaxValue, so every recent entry is
            // returned.
            var skip = QueryString<int>("skip", 0);
            var take = QueryString<int>("take", int.MaxValue);
            var includeDetail = QueryString<bool>("includeDetail", true);
            
            // Entries are ordered by OccurredAt before Skip and Take, so skip=10 and take=5 gives
            // the 11th to 15th newest entries. When includeDetail=false, Detail is null, but the
            // other fields are still sent.
            var result = RecentInMemoryTarget.RecentEntries
                .Select(e => new ActivityLogElement
                {
                    MessageText = e.MessageText,
                    Category = e.Category.ToString(),
                    OccurredAt = e.OccurredAt,
                    Detail = includeDetail ? e.Detail : null
                })
                .OrderByDescending(e => e.OccurredAt)
                .Skip(skip)
                .Take(take)
                .ToArray();

            return Response.AsOctopusJson(result);
        }
    }
}
