/*
 * Deletes one stored document, named by id and by type name, and walks the documents that
 * reference it. Execute checks both arguments and then calls Delete. Delete loads the document by
 * reflection, removes its attachments and activity logs, and asks a deletion rule what to do with
 * each referencing document: check a veto, run a special case in a separate transaction, or delete
 * that document recursively. The visited set is shared across the recursion, so each document is
 * handled at most once per task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Logging;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Persistence.Indexes;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Data.Model;

namespace CalvaDor.Orchestration.Deletion
{
    [TaskController("Delete", typeof(DocumentDeletionTaskArguments))]
    public class DocumentDeletionTaskController : ITaskController
    {
        private readonly ILog log = Log.Octopus();
        private const string NoDocumentIdError = "There was no document id specified to delete.";
        private const string NoDocumentTypeError = "There was no document type specified to delete.";

        private readonly DocumentDeletionTaskArguments arguments;
        private readonly IRelationalStore relationalStore;
        private readonly IDeletionRules deletionRules;
        private readonly IServerLogStorage serverLogStorage;
        private readonly IDocumentUsageFinder usageFinder;
        private readonly IAttachmentStore attachments;
        /// <summary>
        /// Ids already entered by Delete, compared case-insensitively. It stops reference cycles
        /// from recursing forever.
        /// </summary>
        private readonly HashSet<string> visited;
        private readonly HashSet<string> deleted;

        public DocumentDeletionTaskController(DocumentDeletionTaskArguments arguments, IRelationalStore relationalStore, IDocumentUsageFinder usageFinder, IAttachmentStore attachments, IDeletionRules deletionRules, IServerLogStorage serverLogStorage)
        {
            this.arguments = arguments;
            this.relationalStore = relationalStore;
            this.deletionRules = deletionRules;
            this.serverLogStorage = serverLogStorage;
            this.usageFinder = usageFinder;
            this.attachments = attachments;
            visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public void Execute()
        {
            var documentId = arguments.DocumentId;
            if (String.IsNullOrEmpty(documentId))
            {
                // Both the id and the type are required, and nothing is loaded or deleted when
                // either one is missing.
                throw new ArgumentNullException(NoDocumentIdError);
            }

            var documentType = arguments.DocumentType;
            if (String.IsNullOrEmpty(documentType))
            {
                throw new ArgumentNullException(NoDocumentTypeError);
            }

            Delete(documentId, documentType);
        }

        public ThreadPriority ExecutionPriority
        {
            get { return ThreadPriority.Normal; }
        }

        void Delete(string documentId, string documentType)
        {
            // Marked before loading, so a referencing document that points back to this one is
            // skipped below.
            visited.Add(documentId);

            // Each Delete call, including recursive ones, opens its own transaction, so a cascaded
            // child is committed before its parent is deleted.
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(DocumentDeletionTaskController)}.{nameof(Delete)}"))
            {
                log.Verbose("Loading document: " + documentId);

                // Needs an assembly-qualified name for types outside the calling assembly, and the
                // cascade call below passes one.
                var type = Type.GetType(documentType);

                // The element type is only known at run time as a string, so the generic
                // Load is bound by reflection.
                var method = typeof(IRelationalTransaction).GetMethod("Load", new[] {typeof(string)});
                var generic = method.MakeGenericMethod(new[] {type});

                // Returns null when no row has this id, and the method then returns without ever
                // calling Commit.
                var doc = generic.Invoke(transaction, new object[] {documentId});
                if (doc == null)
                {
                    log.Warn($"No document with ID '{documentId}' was found in the database.");
                    return;
                }

                var hasAttachments = doc as IHaveAttachments;
                if (hasAttachments != null)
                {
                    log.Verbose("Document has attachments; deleting");

                    // Null references and references without a key are skipped. Attachments are
                    // removed through the attachment store rather than through the transaction.
                    foreach (var attachment in hasAttachments.AttachmentReferences)
                    {
                        if (attachment != null && attachment.Key != null)
                        {
                            log.Verbose("Deleting attachment: " + attachment);
                            attachments.Delete(attachment.Key);
                        }
                    }
                }

                var hasLogs = doc as IHaveActivityLogs;
                if (hasLogs != null)
                {
                    log.Verbose("Document has activity logs; deleting");

                    foreach (var correlationId in hasLogs.CorrelationIds)
                    {
                        log.Verbose("Deleting activity log: " + correlationId);
                        // Logs are removed one correlation id at a time through server log
                        // storage, before the document row itself.
                        serverLogStorage.DeleteLog(correlationId);
                    }
                }

                log.Verbose("Finding documents that reference this document");
                var referencing = usageFinder.FindReferences(transaction, doc);

                // if nothing is using this, it is good to delete
                if (referencing == null || referencing.Count == 0)
                {
                    log.Verbose("Did not find any documents that reference this document");
                }
                else
                {
                    foreach (var referencingDocument in referencing)
                    {
                        // Documents already visited in this task are skipped, including those on
                        // the current recursion path.
                        if (!visited.Contains(referencingDocument.DocumentId))
                        {
                            // The rule is chosen by the relationship between the two documents,
                            // parsed into a RelationshipIdentifier.
                            var rule = deletionRules.GetRule(referencingDocument.Relationship.Parse<RelationshipIdentifier>());

                            log.Verbose($"Found {referencingDocument.DocumentName} ({referencingDocument.DocumentId}) referencing {documentId}");
                            log.Info("Rule: " + rule.Explanation);

                            // Any other DeletionAction value does nothing, and this document is
                            // still deleted below.
                            switch (rule.DeletionAction)
                            {
                                case DeletionAction.VetoDeletion:
                                    VetoDeletion(rule, doc as Octopus.Data.Model.IDocument, referencingDocument);
                                    break;
                                case DeletionAction.SpecialCase:
                                    HandleSpecialCase(documentId, rule, referencingDocument);
                                    break;
                                case DeletionAction.CascadeDelete:
                                    // Uses the runtime type of the loaded referencing document so
                                    // that Type.GetType can resolve it in the nested call.
                                    Delete(referencingDocument.DocumentId, referencingDocument.Document.GetType().AssemblyQualifiedName);
                                    break;
                            }
                        }
                    }
                }

                log.Verbose("Deleting document: " + documentId);

                // Runs only after every referencing document has been handled. If anything above
                // throws, Commit is never reached.
                transaction.Delete(doc);

                transaction.Commit();

                log.Info("Deleted: " + documentId);
            }
        }

        private void VetoDeletion(DeletionRule rule, Octopus.Data.Model.IDocument document, ReferencingDocument referencingDocument)
        {
            // A met veto condition only logs a warning and does not stop the deletion already
            // under way.
            bool vetoed = rule.CheckVetoCondition(document, referencingDocument);

            if (vetoed)
            {
                log.Warn("The deletion should not have been allowed (please see the rule above). The system may be in a corrupt state.");
            }
        }

        private void HandleSpecialCase(string documentId, DeletionRule rule, ReferencingDocument referencingDocument)
        {
            // This transaction is separate from the caller's and is committed at once, before the
            // caller's own Commit.
            using (var specialCaseTransaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(DocumentDeletionTaskController)}.{nameof(HandleSpecialCase)}"))
            {
                rule.ExecuteSpecialCase(new DeletionContext(specialCaseTransaction, documentId, referencingDocument.DocumentId));
                specialCaseTransaction.Commit();
            }
        }
    }
}
