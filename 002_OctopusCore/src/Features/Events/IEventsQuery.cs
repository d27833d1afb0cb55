using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Tenants;

#nullable enable
namespace Octopus.Core.Features.Events
{
    /// <summary>
    /// Builds event queries as IQueryable, so filters are composed before anything runs against the
    /// store.
    /// </summary>
    public interface IEventsQuery
    {
        // The two type signatures used here are because the version with the event query fields object fails under EFCore.
        // The one without it still fails under EFCore, but the Expression<Func<Event, bool>> signature is used under SQL Server.
        // Once deprecated org query filters are reset, the parameter list can be removed by removing traces of query fields.
        IQueryable<Event> For(IOctopusQueryExecutor queryExecutor, bool includeInternalEvents,
            List<string>? regarding,
            List<string>? regardingAnyIds,
            DateTimeOffset? from, DateTimeOffset? to, 
            List<string>? userIds,
            List<string>? projects,
            List<string>? environments,
            List<string>? eventGroups,
            List<string>? eventCategories,
            List<string>? tags,
            List<TenantId>? tenants,
            List<string>? documentTypes,
            long? fromAutoId, long? toAutoId,
            List<string>? eventAgents,
            List<string>? projectGroupIds,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper);

        /// <summary>
        /// Alternative form of the query that bundles every filter into one EventsQueryFields
        /// object instead of separate parameters.
        /// </summary>
        IQueryable<Event> For(IOctopusQueryExecutor queryExecutor, IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper, EventsQueryFields queryFields);
        
        /// <summary>
        /// Returns the events for one subscription between two auto ids; neither bound is optional
        /// here.
        /// </summary>
        IQueryable<Event> ForSubscriptionAndAutoIdRange(IOctopusQueryExecutor queryExecutor, Subscription subscription,
            long fromAutoId, long toAutoId, IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore, ICanonicalTagNameMapper canonicalTagNameMapper);

        /// <summary>
        /// Loads the distinct event agents that can be offered as filter values.
        /// </summary>
        Task<IReadOnlyCollection<EventAgentResource>> DetermineEventAgents(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken);
    }
}
