/*
 * Deletes a document after dealing with every document that references it. Delete first checks
 * delete permission with the caller's query executor, then looks up references with a system-level
 * executor. For each reference not already deleted in the current changes, it parses the
 * relationship name and applies whichever veto, special and delete rules are registered for it, in
 * that order. Delete rules hand the referencing document to an IDeleteDocument resolved from the
 * lifetime scope for that document's runtime type and key type. Attachments and activity logs of
 * the document are removed last, whether or not any references were found.
 */
using System.Diagnostics;
using System.Reflection;
using Autofac;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Logging;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Persistence.Database.Indexes;

public class DeleteRelatedDocumentsCommand : IDeleteRelatedDocumentsCommand
{
    /// <summary>
    /// Open generic method looked up once; DeleteRelatedDocument closes it over the runtime
    /// document and key types, which cannot be named at compile time.
    /// </summary>
    static readonly MethodInfo DeleteByIdMethod =
        typeof(DeleteRelatedDocumentsCommand).GetMethod(
            nameof(DeleteRelatedDocumentById),
            BindingFlags.NonPublic | BindingFlags.Instance)!;
    readonly IDocumentUsageFinder usageFinder;
    readonly Lazy<IAttachmentStore> attachmentStore;
    readonly Lazy<IServerLogDeleter> logDeleter;
    readonly IDeletionRules deletionRules;
    readonly IEventStore eventStore;
    readonly ILogger logger;
    readonly ILifetimeScope scope;
    readonly IChangesProvider changesProvider;

    public DeleteRelatedDocumentsCommand(
        IDocumentUsageFinder usageFinder,
        Lazy<IAttachmentStore> attachmentStore,
        Lazy<IServerLogDeleter> logDeleter,
        IDeletionRules deletionRules,
        IEventStore eventStore,
        ILogger logger,
        ILifetimeScope scope,
        IChangesProvider changesProvider)
    {
        this.usageFinder = usageFinder;
        this.attachmentStore = attachmentStore;
        this.logDeleter = logDeleter;
        this.deletionRules = deletionRules;
        this.eventStore = eventStore;
        this.logger = logger;
        this.scope = scope;
        this.changesProvider = changesProvider;
    }

    public async Task Delete<TDocument, TKey>(TDocument document, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken) where TDocument : class, IId<TKey>
    {
        using var deleteActivity = ActivitySources.Default.StartActivity(nameof(DeleteRelatedDocumentsCommand) + "." + nameof(Delete));
        deleteActivity?.SetTag("document.type", document.GetType().Name);
        deleteActivity?.SetTag("document.id", document.Id.ToString());

        // The permission check runs before anything is touched, so a failed assertion leaves every
        // referencing document and attachment in place.
        var restrictedQueryExecutor = queryExecutor;
        restrictedQueryExecutor.GetAccessChecker<TDocument>()
            .AssertCanDelete(document);

        // Reference lookup and special rules use the system-level executor, so references the
        // caller cannot see are still found and handled.
        var unrestrictedQueryExecutor = restrictedQueryExecutor.AsSystemRunner();

        logger.Verbose("Finding documents that reference this document");
        var references = usageFinder.FindReferences<TDocument, TKey>(unrestrictedQueryExecutor, document);
        // With no references the rule loop is skipped, but attachments and logs are still deleted.
        if (references.None())
        {
            logger.Verbose("Did not find any documents that reference this document");
            await DeleteAttachmentsAndLogs(document, cancellationToken);
            return;
        }
        using var deletionActivity = ActivitySources.Default.StartActivity("Executing deletion rules");
        deletionActivity?.SetTag("reference.count", references.Count);
        foreach (var reference in references)
        {
            // Skips references whose document the change provider reports as already deleted, so
            // one reached again through another path is not processed twice.
            if (changesProvider.HasBeenDeleted(reference.Document))
                continue;

            logger.Verbose("Found {ReferenceDocumentName} ({ReferenceDocumentId}) referencing {DocumentId}", reference.DocumentName, reference.DocumentId, document.Id);
            // Case-insensitive parse; a relationship string that matches no enum member throws,
            // and references handled earlier in the loop have already had their rules run.
            var relationship = (RelationshipIdentifier)Enum.Parse(typeof(RelationshipIdentifier), reference.Relationship, true);
            // The veto runs first so that, for this reference, a veto throws before its special or
            // delete rule can change anything.
            ExecuteVetoRule(relationship, document, reference, references, restrictedQueryExecutor);
            ExecuteSpecialRule(relationship, document, reference, unrestrictedQueryExecutor);
            await ExecuteDeleteRule(relationship, document, reference, cancellationToken);
        }

        await DeleteAttachmentsAndLogs(document, cancellationToken);
    }

    async Task DeleteAttachmentsAndLogs(object document, CancellationToken cancellationToken)
    {
        if (document is IHaveAttachments withAttachments)
            await DeleteAttachments(withAttachments, cancellationToken);

        if (document is IHaveActivityLogs withActivityLogs)
            DeleteActivityLogs(withActivityLogs);
    }

    /// <summary>
    /// The thrown message covers all references meeting the veto condition, not only the one that
    /// triggered it, and the formatter gets the caller's restricted executor.
    /// </summary>
    void ExecuteVetoRule<TKey>(RelationshipIdentifier relationship, IId<TKey> document, IReferencingDocument reference, IEnumerable<IReferencingDocument> allReferences, IOctopusQueryExecutor queryExecutor)
    {
        if (deletionRules.TryGetVetoRule(relationship, out var vetoRule))
        {
            using var activity = ActivitySources.Default.StartActivity("ExecuteVetoRule " + reference.Relationship);
            AddActivityTagsForDeletionRule(activity, document, reference, vetoRule);

            LogRule(vetoRule);

            if (vetoRule.CheckVetoCondition(document, reference))
                throw new DomainException("Cannot delete this object: " +
                                          vetoRule.Formatter(new VetoContext(
                                              queryExecutor,
                                              document.Id.ToString(),
                                              allReferences.Where(r => vetoRule.CheckVetoCondition(document, r)))));
        }
    }

    /// <summary>
    /// The context passes the deleted document's name only when it implements INamed, otherwise
    /// null.
    /// </summary>
    void ExecuteSpecialRule<TKey>(RelationshipIdentifier relationship, IId<TKey> document, IReferencingDocument reference, IOctopusQueryExecutor queryExecutor)
    {
        if (deletionRules.TryGetSpecialRule(relationship, out var specialRule))
        {
            using var activity = ActivitySources.Default.StartActivity("ExecuteSpecialRule " + reference.Relationship);
            AddActivityTagsForDeletionRule(activity, document, reference, specialRule);

            LogRule(specialRule);
            specialRule.ExecuteSpecialCase(queryExecutor,
                new DeletionContext(eventStore, document.Id.ToString(), reference.DocumentId, (document as INamed)?.Name, reference.DocumentName, specialRule.Explanation));
        }
    }

    async Task ExecuteDeleteRule<TKey>(RelationshipIdentifier relationship, IId<TKey> document, IReferencingDocument reference, CancellationToken cancellationToken)
    {
        if (deletionRules.TryGetDeleteRule(relationship, out var deleteRule))
        {
            using var activity = ActivitySources.Default.StartActivity("ExecuteDeleteRule " + reference.Relationship);
            AddActivityTagsForDeletionRule(activity, document, reference, deleteRule);
            LogRule(deleteRule);

            // The dynamic cast makes the generic argument bind to the referencing document's
            // runtime type instead of object.
            await DeleteRelatedDocument((dynamic)reference.Document, cancellationToken);
        }
    }

    static void AddActivityTagsForDeletionRule<TKey>(Activity? activity, IId<TKey> document, IReferencingDocument reference, IDeletionRule deletionRule)
    {
        activity?.SetTag("document.type", document.GetType().Name);
        activity?.SetTag("document.id", document.Id.ToString());
        activity?.SetTag("reference.relationship", reference.Relationship);
        activity?.SetTag("reference.document.id", reference.DocumentId.ToString());
        activity?.SetTag("reference.document.type", reference.Document.GetType().Name);
        activity?.SetTag("rule.explanation", deletionRule.Explanation);
        activity?.SetTag("rule.type", deletionRule.GetType().Name);
    }

    void LogRule(IDeletionRule rule)
    {
        logger.Information("Rule: {Explanation}", rule.Explanation);
    }

    /// <summary>
    /// Finds the key type by looking for an implemented interface whose name starts with "IId" and
    /// has generic arguments; SingleOrDefault throws if more than one interface qualifies.
    /// </summary>
    async Task DeleteRelatedDocument<TRelatedDocument>(TRelatedDocument document, CancellationToken cancellationToken)
    {
        var idInterface = document!.GetType().GetInterfaces()
            .SingleOrDefault(t => t.Name.StartsWith("IId") && t.GenericTypeArguments.Any())!;

        var keyType = idInterface.GetGenericArguments().Single();

        // Invoke returns the Task from DeleteRelatedDocumentById, which is awaited so its failures
        // surface here.
        await (Task)DeleteByIdMethod.MakeGenericMethod(document.GetType(), keyType)
            .Invoke(this, [document, cancellationToken])!;
    }

    /// <summary>
    /// Each document type gets its own deleter from the Autofac scope, keyed on both document and
    /// key type.
    /// </summary>
    async Task DeleteRelatedDocumentById<TRelatedDocument, TRelatedId>(TRelatedDocument document, CancellationToken cancellationToken) where TRelatedDocument : class, IId<TRelatedId>
    {
        await scope.Resolve<IDeleteDocument<TRelatedDocument, TRelatedId>>().RemoveAsRelated(document, cancellationToken);
    }

    void DeleteActivityLogs(IHaveActivityLogs withActivityLogs)
    {
        logger.Information("Document has activity logs; deleting {CorrelationIds}", string.Join(", ", withActivityLogs.CorrelationIds));

        // Each correlation id is deleted on its own, so one failure is logged and the remaining
        // logs are still attempted.
        foreach (var correlationId in withActivityLogs.CorrelationIds)
        {
            try
            {
                logDeleter.Value.DeleteLog(correlationId, DeletionOptions.TryThreeTimes);
            }
            catch (Exception ex)
            {
                // Log the error but don't rethrow, so a failed log deletion doesn't stop the document deletion
                logger.Error(ex, "Failed to delete activity log: {CorrelationId}. This may result in orphaned log files.", correlationId);
            }
        }
    }

    async Task DeleteAttachments(IHaveAttachments withAttachments, CancellationToken cancellationToken)
    {
        logger.Verbose("Document has attachments; deleting");
        // Attachment references with a null, empty or whitespace key are skipped rather than sent
        // to the store.
        foreach (var reference in withAttachments.AttachmentReferences.Where(ar => !string.IsNullOrWhiteSpace(ar.Key)))
        {
            logger.Verbose("Deleting attachment: {Attachment}", reference);
            await attachmentStore.Value.DeleteAsync(reference.Key, cancellationToken);
        }
    }
}
