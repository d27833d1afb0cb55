/*
 * Loads one audit event by id and returns it as a resource, repairing its change details first
 * when they look corrupted. DetectCorruptedDiff flags a diff that replaces or removes the same
 * path twice. DoCorruptionCheck then rebuilds the diff from the event's DocumentContext, comparing
 * it first with the next event for the same document and project, and failing that with the stored
 * document found by id prefix. A repaired event is saved through a system runner so the write does
 * not depend on the caller's permissions; an unrepairable one is logged and returned with empty
 * change details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Auditing;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Mapping.Mappings.EventMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Events
{
    public class GetEventRequestHandler : IHandleRequest<GetEventRequest, GetEventResponse>
    {
        readonly ILogger logger;
        /// <summary>
        /// Asked for an executor on each use; Handle and DoCorruptionCheck each obtain their own
        /// rather than sharing one.
        /// </summary>
        readonly IQueryExecutorProvider queryExecutorProvider;
        readonly IDocumentDiffGenerator diffGenerator;
        /// <summary>
        /// These stores back FindCurrentDocument, one for each document kind it can reload; their
        /// key types differ, so some lookups wrap the id string in a database id type.
        /// </summary>
        readonly IReadOnlyDocumentStore<Model.Variables.VariableSet, Model.Variables.VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.ActionTemplate, string> actionTemplateDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, Model.Projects.DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.RunbookProcess, Model.Projects.RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore;

        public GetEventRequestHandler(
            ILogger logger,
            IQueryExecutorProvider queryExecutorProvider,
            IDocumentDiffGenerator diffGenerator,
            IReadOnlyDocumentStore<Model.Variables.VariableSet, Model.Variables.VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.ActionTemplate, string> actionTemplateDocumentStore,
            IReadOnlyDocumentStore<Model.Variables.LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, Model.Projects.DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.RunbookProcess, Model.Projects.RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<Model.Certificate, string> certificateDocumentStore)
        {
            this.logger = logger;
            this.queryExecutorProvider = queryExecutorProvider;
            this.diffGenerator = diffGenerator;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
        }

        public async Task<GetEventResponse> Handle(GetEventRequest request, CancellationToken cancellationToken)
        {
            var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);

            var @event = await queryExecutor.LoadRequiredAsync<Event, string>(request.Id.Value, cancellationToken);

            // Some stored events have corrupt change details; repair them where possible before returning.
            await DoCorruptionCheck(@event, cancellationToken);

            // Mapping to the resource happens only after the check, so the response carries any
            // repaired or cleared change details.
            return new GetEventResponse(@event.ToEventResource());
        }

        async Task DoCorruptionCheck(Event @event, CancellationToken cancellationToken)
        {
            // This in-memory test runs before any database work, so events with healthy diffs cost
            // no extra queries.
            if (!DetectCorruptedDiff(@event))
                return;

            var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);

            // First, look for the next event for the same document. Generally, this will be an exact match to the
            // DocumentContext that we're starting with. If there is no next event, we need to look to the current
            // document itself.
            var nextEvent = await FindNextEvent(queryExecutor, @event, cancellationToken);

            if (nextEvent != null)
            {
                // The rebuilt diff replaces the event's ChangeDetails in memory before the update
                // below writes it back.
                RepairWithNextEvent(@event, nextEvent);

                // This is a background operation that acts on data the current user may not have permissions to.
                // Save it as a system process operation.
                queryExecutor
                    .AsSystemRunner("Repairing corrupt events is a system-level concern and we want it to succeed even if the user doesn't have permissions to modify the event")
                    .Update(@event);

                // Returning here means the current document is consulted only when no later event
                // exists.
                return;
            }

            // Reached only when FindNextEvent returned null, including when the event has no
            // document context id.
            var currentDocument = await FindCurrentDocument(@event, cancellationToken);

            if (currentDocument != null)
            {
                RepairWithCurrentDocument(@event, currentDocument);

                // This is a background operation that acts on data the current user may not have permissions to.
                // Save it as a system process operation.
                queryExecutor
                    .AsSystemRunner("Repairing corrupt events is a system-level concern and we want it to succeed even if the user doesn't have permissions to modify the event")
                    .Update(@event);

                return;
            }

            // Both repair sources came back null, for example for an id prefix that
            // FindCurrentDocument does not recognise.
            logger.Warning("Encountered event with corrupted change details which could not be repaired: {EventId}", @event.Id);
            // The empty ChangeDetails only affects the event returned to the caller; no Update is
            // issued on this path.
            @event.ChangeDetails = new Model.Events.ChangeDetails();
        }

        void RepairWithNextEvent(Event @event, Event nextEvent)
        {
            // The arguments are read before the assignment, so the diff compares this event's
            // existing DocumentContext with the next event's, and the result replaces the whole
            // ChangeDetails.
            @event.ChangeDetails = diffGenerator.GenerateDiff(@event.ChangeDetails.DocumentContext, nextEvent.ChangeDetails.DocumentContext);
        }

        void RepairWithCurrentDocument(Event @event, object currentDocument)
        {
            // The stored document is first serialized by the same diff generator, so it can be
            // compared with the DocumentContext kept on the event.
            var currentJson = diffGenerator.SerializeDocument(currentDocument);
            @event.ChangeDetails = diffGenerator.GenerateDiff(@event.ChangeDetails.DocumentContext, currentJson);
        }

        async Task<Event?> FindNextEvent(IOctopusQueryExecutor queryExecutor, Event @event, CancellationToken cancellationToken)
        {
            var documentContextId = GetDocumentContextId(@event);

            // Without a document context id there is nothing to match other events on, so no next
            // event is looked for.
            if (documentContextId == null)
                return null;

            if (documentContextId.Contains('\''))
            {
                // Defensively verify that the document ID cannot contain issues that could enable SQL injection.
                ShouldNeverHappen.ThisShouldNeverHappen.Since("2021-07-16").But("a document id contained a ' character");
                // Throwing here fails the whole GetEvent request instead of just skipping the
                // repair.
                throw new Exception($"Invalid documentId {documentContextId}");
            }

            // The SQL picks events whose decompressed ChangeDetails JSON has the same
            // DocumentContext.Id; the LINQ filters then keep those in the same project with a
            // higher AutoId and take the lowest. Example: for an event at AutoId 40 with matches
            // at 35, 52 and 61, the event at 52 is returned.
            var nextEvent = await queryExecutor.QueryFromSql<Event>(
                    $"SELECT * from [dbo].[Event] WHERE JSON_VALUE(CONVERT(NVARCHAR(MAX), DECOMPRESS([ChangeDetails])), '$.DocumentContext.Id') = {documentContextId}")
                .Where(e => e.ProjectId == @event.ProjectId)
                .Where(e => e.AutoId > @event.AutoId)
                .OrderBy(e => e.AutoId)
                .FirstOrDefaultAsync(cancellationToken);

            return nextEvent;
        }

        async Task<object?> FindCurrentDocument(Event @event, CancellationToken cancellationToken)
        {
            // Check if we're corrupt due to being the last event for an object and without a follow-up event.
            // In this case, we need to attempt to find the current document data for the database, and construct a
            // diff based on that data.
            // This isn't expected to happen a lot, but it's simple enough to handle that we'll look at trying to
            // repair these.

            var documentContextId = GetDocumentContextId(@event);

            if (documentContextId == null)
                return null;

            // The prefix is the text before the first dash, lower-cased so matching ignores case;
            // for an id such as Projects-12 it is projects, which selects the project store.
            var prefix = documentContextId.Substring(0, documentContextId.IndexOf('-')).ToLower();

            // Only the nine listed prefixes are handled; any other prefix falls through to the
            // null return below.
            switch (prefix)
            {
                case "variableset":
                    // Variable sets, deployment processes and runbook processes are keyed by typed
                    // database ids, so the raw id string is wrapped before the lookup.
                    return await variableSetDocumentStore.GetAsync(new Model.Variables.VariableSetDatabaseId(documentContextId), cancellationToken);
                case "projects":
                    return await projectDocumentStore.GetAsync(documentContextId, cancellationToken);
                case "actiontemplate":
                    return await actionTemplateDocumentStore.GetAsync(documentContextId, cancellationToken);
                case "libraryvariablesets":
                    return await libraryVariableSetDocumentStore.GetAsync(documentContextId, cancellationToken);
                case "tenants":
                    return await tenantDocumentStore.GetAsync(documentContextId, cancellationToken);
                case "deploymentprocess":
                    return await deploymentProcessDocumentStore.GetAsync(new Model.Projects.DeploymentProcessDatabaseId(documentContextId), cancellationToken);
                case "lifecycles":
                    return await lifecycleDocumentStore.GetAsync(documentContextId, cancellationToken);
                case "runbookprocess":
                    return await runbookProcessDocumentStore.GetAsync(new Model.Projects.RunbookProcessDatabaseId(documentContextId), cancellationToken);
                case "certificates":
                    return await certificateDocumentStore.GetAsync(documentContextId, cancellationToken);
            }

            return null;
        }

        static bool DetectCorruptedDiff(Event @event)
        {
            // A missing ChangeDetails, a null Differences or an empty list all count as not
            // corrupted.
            var differences = @event.ChangeDetails?.Differences;

            if (differences == null || !differences.Any())
                return false;

            // Holds paths already seen on a replace or remove operation; a repeat of either kind
            // on the same path returns true at once.
            var pathsSeen = new HashSet<string>();

            foreach (var difference in differences)
            {
                // We generally only expect a "replace" or a "remove" to show up twice. Seeing these twice is definitive evidence of a bad diff.
                var operation = difference["op"]?.ToString();
                var path = difference["path"]?.ToString();

                // Other operations, such as add, and entries without a path are ignored. Example:
                // a replace on /Name followed by a remove on /Name is flagged, while two add
                // entries on /Steps are not.
                if (operation is "replace" or "remove" && path != null)
                {
                    if (pathsSeen.Contains(path))
                        return true;

                    pathsSeen.Add(path);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Id entry of the event's DocumentContext as a string, or null when there is
        /// no DocumentContext or it has no Id entry; both repair lookups depend on this value.
        /// </summary>
        static string GetDocumentContextId(Event @event)
        {
            var documentContext = @event.ChangeDetails.DocumentContext;

            if (documentContext == null)
                return null;

            if (!documentContext.TryGetValue("Id", out var value))
                return null;

            return value.ToString();
        }
    }
}
