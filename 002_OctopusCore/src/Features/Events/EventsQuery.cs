/*
 * Builds filtered LINQ queries over stored events and lists the event agents a user can filter by.
 * The main For method starts from the executor's scoped Event query and adds one Where clause per
 * supplied filter, so every non-empty filter must hold at once. Filters on projects, environments,
 * tenants, users, document types and "regarding" ids work through subqueries on
 * EventRelatedDocument rows, built from an unscoped executor. The other two query methods unpack
 * their inputs and delegate to For. DetermineEventAgents produces agent ids whose format the
 * eventAgents filter in For later parses back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions;
using ModelRestrictionMap = Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Core.Util.Expressions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Events
{
    /// <summary>
    /// Holds only the two feature toggles, so one instance can build any number of queries; each
    /// call composes a new IQueryable and runs nothing, apart from the project-group and tag
    /// lookups.
    /// </summary>
    public class EventsQuery : IEventsQuery
    {
        /// <summary>
        /// Agent id offered to callers for the browser client; For turns it into a prefix match on
        /// UserAgent rather than an exact match.
        /// </summary>
        private const string PortalUserAgentId = "Portal";

        private readonly RecompileEventRelatedDocumentQueriesFeatureToggle recompileFeatureToggle;
        private readonly ModelRestrictionMap.OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionFeatureToggle;

        public EventsQuery(RecompileEventRelatedDocumentQueriesFeatureToggle recompileFeatureToggle, ModelRestrictionMap.OptimizedEventPermissionQueryFeatureToggle optimizedEventPermissionFeatureToggle)
        {
            this.recompileFeatureToggle = recompileFeatureToggle;
            this.optimizedEventPermissionFeatureToggle = optimizedEventPermissionFeatureToggle;
        }

        public IQueryable<Event> For(IOctopusQueryExecutor queryExecutor,
            bool includeInternalEvents,
            List<string> regarding,
            List<string> regardingAnyIds,
            DateTimeOffset? from,
            DateTimeOffset? to,
            List<string> userIds,
            List<string> projects,
            List<string> environments,
            List<string> eventGroups,
            List<string> eventCategories,
            List<string> tags,
            List<CalvaDor.MessageContracts.Features.Tenants.TenantId> tenants,
            List<string> documentTypes,
            long? fromAutoId,
            long? toAutoId,
            List<string> eventAgents,
            List<string> projectGroupIds,
            IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Project, string> projectDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            // Only the related-document subqueries use this unscoped executor; qr below still
            // comes from the scoped executor, so permission filtering on Event itself is kept.
            var unscopedExecutor = queryExecutor.WithoutScoping("EventRelatedDocument is not a permissioned entity, subqueries to it should not be scoped.");

            // Each call returns a fresh query, so every filter below gets its own independent
            // subquery.
            IQueryable<EventRelatedDocument> RelationalQueryFactory()
            {
                return unscopedExecutor.Query<EventRelatedDocument>();
            }

            IQueryable<Event> qr = queryExecutor.Query<Event>();

            // The toggle check is async and is blocked on here, because For itself is synchronous.
            if (optimizedEventPermissionFeatureToggle.IsEnabled(CancellationToken.None).AsSync())
            {
                qr = qr.WithConstantizedSpaceFilter();
            }

            if (!includeInternalEvents)
            {
                // Drops the machine-related categories in InternalEventCategories unless the
                // caller asks for them.
                qr = qr.Where(e => !InternalEventCategories.Contains(e.Category));
            }

            // One Where per id, and the Where calls stack as AND: with regarding = [A, B], an
            // event must have related-document rows for both A and B.
            foreach (var regardingId in regarding)
            {
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(er => er.RelatedDocumentId == regardingId)
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            // Unlike the loop above, a single IN-style subquery, so an event relating to any one
            // of the ids is kept.
            if (regardingAnyIds.Any())
            {
                // This is equivalent to erKeys.Any(er => er.RelatedDocumentId == regardingId)
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(regardingAnyIds, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (from.HasValue)
            {
                // Together with the next filter this gives a half-open range: an event at exactly
                // `to` is excluded, one at exactly `from` is included.
                qr = qr.Where(e => e.Occurred >= from.Value);
            }

            if (to.HasValue)
            {
                qr = qr.Where(e => e.Occurred < to.Value);
            }

            if (userIds.Any())
            {
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(userIds, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);

                // Keep the event query and related document query separate, note the or condition for Event.UserId
                // If both occur in one query, the RelatedDocument will happen in the one database operation per result.
                var users = userIds.Select(u => u.ToUserId()).ToArray();
                // The event is kept if its own UserId is one of the users OR a related-document
                // row names one of the ids, so events about a user match as well as events by
                // them.
                qr = qr.Where(ExpressionUtil
                    .ParameterisedContains(users, (Event e) => e.UserId)
                    .CombineWithOr(e => relatedDocumentQuery.Contains(e.Id)));
            }

            if (projects.Any())
            {
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(projects, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (projectGroupIds.Any())
            {
                // Expands the groups to their project ids and keeps the group ids too. For group G
                // with projects P1 and P2 the list is [P1, P2, G], so events about the group or
                // any of its projects match. This runs against the project store before the main
                // query is executed.
                var projectIds = projectDocumentStore.ForProjectGroups(projectGroupIds).Select(x => x.Id).AsEnumerable().Concat(projectGroupIds).ToList();
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(projectIds, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (environments.Any())
            {
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(environments, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (eventGroups.Any())
            {
                var categories = eventGroups.SelectMany(eventGroupString =>
                {
                    // If a string doesn't parse, TryParse leaves eventGroup at the enum's default
                    // value, and that value's categories are used instead of throwing.
                    Enum.TryParse(eventGroupString, true, out EventGroup eventGroup);
                    return eventGroup.GetCategories();
                })
                .Distinct()
                .ToList();

                qr = qr.Where(ExpressionUtil.ParameterisedContains(categories, (Event e) => e.Category));
            }

            if (eventCategories.Any())
            {
                var categories = eventCategories.Select(s => s.ToEnum<EventCategory>()).ToList();
                qr = qr.Where(ExpressionUtil.ParameterisedContains(categories, (Event e) => e.Category));
            }

            if (tags.Any())
            {
                var tenantTagMatcher = new TenantTagMatcher(canonicalTagNameMapper);
                // Each tag id is turned into its canonical tag name where the mapper knows one,
                // otherwise it is passed through as given; tenant matching then runs against the
                // tenants passed in.
                var tagMatchResult = tenantTagMatcher.MatchTenantsWithTags(tenants.ToArray(), (tags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t) ?? t)).ToArray(), queryExecutor);
                var tenantIdsFromTags = tagMatchResult.Where(v => v.Value.IsMatched).Select(v => v.Key).ToArray();

                //If we don't find any tenants that match the tags we should return nothing
                if (tenantIdsFromTags.None())
                {
                    // A constant-false predicate makes the final query return no rows. Without it,
                    // an empty match would leave tenants unchanged and the tag filter would be
                    // silently ignored.
                    qr = qr.Where(e => false);
                }

                // Mutates the caller's tenants list, so the tenant filter below sees the
                // tag-matched tenants as well; callers that reuse the list will see the added ids.
                tenants.AddRangeUnique(tenantIdsFromTags);
            }

            if (tenants.Any())
            {
                var tenantIds = tenants.Select(t => t.Value).ToList();
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(tenantIds, (EventRelatedDocument er) => er.RelatedDocumentId))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (documentTypes.Any())
            {
                var relatedDocumentQuery = RelationalQueryFactory()
                    .Where(ExpressionUtil.ParameterisedContains(documentTypes, (EventRelatedDocument er) => er.RelatedDocumentIdPrefix))
                    .Select(er => er.EventId);
                qr = qr.Where(e => relatedDocumentQuery.Contains(e.Id));
            }

            if (fromAutoId.HasValue)
            {
                // AutoId bounds are exclusive below and inclusive above: fromAutoId = 10, toAutoId
                // = 20 keeps 11 through 20, so consecutive ranges neither overlap nor leave gaps.
                qr = qr.Where(e => e.AutoId > fromAutoId.Value);
            }

            if (toAutoId.HasValue)
            {
                qr = qr.Where(e => e.AutoId <= toAutoId.Value);
            }

            if (eventAgents.Any())
            {
                var predicates = new List<Expression<Func<Event, bool>>>();

                foreach (var eventAgent in eventAgents)
                {
                    // The command-line and system agents are stored as exact UserAgent values and
                    // are compared directly.
                    if (eventAgent == CommandLineAutomationContext.UserAgent ||
                        eventAgent == SystemAutomationContext.UserAgent)
                    {
                        predicates.Add(e => e.UserAgent == eventAgent);
                    }
                    else if (eventAgent == PortalUserAgentId)
                    {
                        // The portal agent id stands for every event whose UserAgent begins with
                        // the browser client prefix.
                        predicates.Add(e => e.UserAgent != null && e.UserAgent.StartsWith("OctopusClient-js"));
                    }
                    else if (eventAgent.StartsWith("OctopusClient-dotnet"))
                    {
                        // if the user agent is not the full user agent, it is a dotnet tool for a specific automation environment
                        if (eventAgent == "OctopusClient-dotnet")
                        {
                            // The bare dotnet client id matches only short user agents. A full
                            // user agent contains " (" (see IsFullUserAgent), so those are left to
                            // the environment-specific ids.
                            predicates.Add(e => e.UserAgent != null &&
                                                e.UserAgent.StartsWith("OctopusClient-dotnet") &&
                                                !e.UserAgent.Contains(" ("));
                        }
                        else
                        {
                            // Reverses the id built in DetermineEventAgents. For an agent
                            // "OctopusClient-dotnet-Env", the last piece after '-' is "Env",
                            // giving the LIKE pattern "% Env%", which matches a user agent with "
                            // Env" anywhere after the prefix.
                            var automationEnvironment = "% " + eventAgent.Split('-').Last() + "%";
                            predicates.Add(e => e.UserAgent != null &&
                                                e.UserAgent.StartsWith("OctopusClient-dotnet") &&
                                                EF.Functions.Like(e.UserAgent, automationEnvironment));
                        }
                    }
                    else
                    {
                        // Any other id is taken as a literal UserAgent value, as
                        // DetermineEventAgents reports for user agents without the dotnet prefix.
                        predicates.Add(e => e.UserAgent == eventAgent);
                    }
                }

                if (predicates.Count > 0)
                {
                    // The per-agent predicates are ORed into one clause, so an event from any
                    // selected agent passes.
                    var combinedPredicate = predicates.Aggregate((memo, next) => memo.CombineWithOr(next));
                    qr = qr.Where(combinedPredicate);
                }
            }

            // Asks the database to recompile this query's plan on each run, since the filter
            // combination varies widely between calls.
            if (recompileFeatureToggle.IsEnabled)
                qr = qr.WithQueryHints(QueryHint.Recompile);

            return qr;
        }

        public IQueryable<Event> For(IOctopusQueryExecutor queryExecutor,
                IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Project, string> projectDocumentStore,
                ICanonicalTagNameMapper canonicalTagNameMapper,
                EventsQueryFields queryFields)
        {
            // Unpacks EventsQueryFields into the positional overload; the field order must match
            // the parameter order exactly.
            return For(
                queryExecutor,
                queryFields.IncludeInternalEvents,
                queryFields.Regarding,
                queryFields.RegardingAnyIds,
                queryFields.From,
                queryFields.To,
                queryFields.UserIds,
                queryFields.Projects,
                queryFields.Environments,
                queryFields.EventGroups,
                queryFields.EventCategories,
                queryFields.Tags,
                queryFields.Tenants,
                queryFields.DocumentTypes,
                queryFields.FromAutoId,
                queryFields.ToAutoId,
                queryFields.EventAgents,
                queryFields.ProjectGroups,
                projectDocumentStore,
                canonicalTagNameMapper);
        }

        /// <summary>
        /// Used for subscription notifications: internal events are included, "regarding" and time
        /// filters are empty, only the AutoId window (fromAutoId, toAutoId] limits the rows, and
        /// results are ordered by Occurred.
        /// </summary>
        public IQueryable<Event> ForSubscriptionAndAutoIdRange(IOctopusQueryExecutor queryExecutor, Subscription subscription, long fromAutoId, long toAutoId, IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Project, string> projectDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            // ToList copies each filter collection, so For's in-place change to tenants doesn't
            // reach the subscription's own filter.
            var users = subscription.EventNotificationSubscription.Filter.Users.ToList();
            var projects = subscription.EventNotificationSubscription.Filter.Projects.ToList();
            var projectGroupIds = subscription.EventNotificationSubscription.Filter.ProjectGroups.ToList();
            var environments = subscription.EventNotificationSubscription.Filter.Environments.ToList();
            var eventGroups = subscription.EventNotificationSubscription.Filter.EventGroups.ToList();
            var eventCategories = subscription.EventNotificationSubscription.Filter.EventCategories.ToList();
            var eventAgents = subscription.EventNotificationSubscription.Filter.EventAgents.ToList();
            var tenants = subscription.EventNotificationSubscription.Filter.Tenants.ToList();
            var tags = subscription.EventNotificationSubscription.Filter.Tags.ToList();
            var documentTypes = subscription.EventNotificationSubscription.Filter.DocumentTypes.ToList();

            return For(queryExecutor,
                    true,
                    new List<string>(),
                    new List<string>(),
                    null,
                    null,
                    users,
                    projects,
                    environments,
                    eventGroups,
                    eventCategories,
                    tags,
                    tenants.Select(t => new CalvaDor.MessageContracts.Features.Tenants.TenantId(t)).ToList(),
                    documentTypes,
                    fromAutoId,
                    toAutoId,
                    eventAgents,
                    projectGroupIds,
                    projectDocumentStore,
                    canonicalTagNameMapper)
                .OrderBy(e => e.Occurred);
        }

        /// <summary>
        /// Categories hidden from For unless includeInternalEvents is true.
        /// </summary>
        static readonly IReadOnlyList<EventCategory> InternalEventCategories = new List<EventCategory> {EventCategory.MachineAdded, EventCategory.MachineDeploymentRelatedPropertyWasUpdated, EventCategory.MachineDeleted};

        private bool IsFullUserAgent(string userAgent)
        {
            // Full user agents carry a parenthesised section, which is what " (" detects; shorter
            // ones are just name/version.
            return userAgent.Contains(" ("); // see octopus-dotnet-api AutomationContext
        }

        private string OctopusClientAutomationEnvironment(string userAgent)
        {
            // Takes the text after the first ") ", then the first word, then the part before '/'.
            // For "X/1 (Y) Env/2 W" this gives "Env/2 W", then "Env/2", then "Env". Input without
            // ") " makes IndexOf return -1, so Substring starts at index 1.
            var automationEnv = userAgent.Substring(userAgent.IndexOf(") ") + 2);
            return automationEnv.Split(' ').First().Split('/').First();
        }

        public async Task<IReadOnlyCollection<EventAgentResource>> DetermineEventAgents(
                IOctopusQueryExecutor queryExecutor,
                CancellationToken cancellationToken)
        {
            // Scans every event unscoped for distinct user agents, leaving out the three agents
            // that the fixed list below already covers.
            var userAgents = await QueryableExtensionMethods.ToListAsync(queryExecutor
                .WithoutScoping("we need to look across all events in the system to determine the unique user agents")
                .Query<Event>()
                .Where(e =>
                    e.UserAgent != null &&
                    e.UserAgent != CommandLineAutomationContext.UserAgent &&
                    e.UserAgent != SystemAutomationContext.UserAgent &&
                    !e.UserAgent.StartsWith("OctopusClient-js"))
                .Select(e => e.UserAgent)
                .Distinct(), cancellationToken);

            var apiClientToolUserAgents = new Dictionary<string, EventAgentResource>();

            foreach (var userAgent in userAgents)
            {
                var eventAgentId = userAgent;
                var eventAgentName = userAgent;

                // if the user agent is not the full user agent, it is a dotnet tool for a specific automation environment
                if (userAgent.StartsWith("OctopusClient-dotnet"))
                {
                    // Full dotnet user agents are grouped by automation environment, so many
                    // versions collapse into one id such as "OctopusClient-dotnet-Env".
                    if (IsFullUserAgent(userAgent))
                    {
                        var automationEnvironment = OctopusClientAutomationEnvironment(userAgent);
                        eventAgentId = "OctopusClient-dotnet-" + automationEnvironment;
                        eventAgentName = "Octopus Client - " + automationEnvironment;
                    }
                    else
                    {
                        // Short user agents drop their version after '/', so all such versions
                        // share one id, which For matches with its no-" (" branch.
                        eventAgentId = userAgent.Split('/').First();
                        eventAgentName = "Octopus Client";
                    }
                }

                // Several user agents can map to the same id; the first one seen sets the display
                // name.
                if (!apiClientToolUserAgents.ContainsKey(eventAgentId))
                {
                    apiClientToolUserAgents.Add(eventAgentId, new EventAgentResource
                    {
                        Id = eventAgentId,
                        Name = eventAgentName
                    });
                }
            }

            // The three fixed agents come first, followed by the agents found in the data; Union
            // also drops duplicates that the resource type's equality treats as equal.
            return new EventAgentResource[]
            {
                new()
                {
                    Id = PortalUserAgentId,
                    Name = "Octopus Web UI"
                },
                new()
                {
                    Id = CommandLineAutomationContext.UserAgent,
                    Name = "CalvaDor.exe"
                },
                new()
                {
                    Id = SystemAutomationContext.UserAgent,
                    Name = "CalvaDor task"
                }
            }.Union(apiClientToolUserAgents.Values).ToList();
        }
    }
}
