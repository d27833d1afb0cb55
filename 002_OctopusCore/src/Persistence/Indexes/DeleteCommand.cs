/*
 * Deletes a document after checking every document that references it, applying one deletion rule
 * per reference. A veto throws and stops the delete, a special action runs the rule's own handler,
 * and an implicit delete recurses into the referencing document first. All levels of the recursion
 * share one ReferenceCollection of ids already visited, so a reference chain that loops back is
 * not followed again. References are always read through the executor returned for `true`. Writes
 * use the caller's transaction at the top level and that same `true` executor for implicitly
 * deleted documents. Attachments and activity logs are removed just before the document itself.
 */
using System.Linq;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Logging;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.Persistence.Indexes
{
    public class DeleteCommand : IDeleteCommand
    {
        readonly IDocumentUsageFinder usageFinder;
        readonly IAttachmentStore attachmentStore;
        readonly IServerLogStorage logStorage;
        readonly IDeletionRules deletionRules;
        readonly IEventStore eventStore;
        readonly ILog log = Log.Octopus();

        public DeleteCommand(IDocumentUsageFinder usageFinder, IAttachmentStore attachmentStore, IServerLogStorage logStorage, IDeletionRules deletionRules, IEventStore eventStore)
        {
            this.usageFinder = usageFinder;
            this.attachmentStore = attachmentStore;
            this.logStorage = logStorage;
            this.deletionRules = deletionRules;
            this.eventStore = eventStore;
        }

        public void Delete(IOctopusQueryExecutor transaction, IDocument document)
        {
            // The delegate turns a flag into an executor: true gives
            // `transaction.AsSystemRunner()`, false gives the caller's transaction. The top-level
            // call leaves `unrestricted` false.
            DeleteRecursive(asUserWithAllPermissions => asUserWithAllPermissions ? transaction.AsSystemRunner() : transaction, document, new ReferenceCollection());
        }
        
        void DeleteRecursive(System.Func<bool, IOctopusQueryExecutor> getExecutor, IDocument document, ReferenceCollection seenBefore, bool unrestricted = false)
        {
            // The id is recorded before references are scanned, so a reference back to this
            // document is skipped rather than recursed into. For example, if A and B reference
            // each other, deleting A recurses into B, and B's reference to A is skipped.
            seenBefore.Add(document.Id);
            
            var writeTransaction = getExecutor(unrestricted); // transaction unrestricted == runner
            var readTransaction = getExecutor(true); // Find references with an admin account
            
            log.Verbose("Finding documents that reference this document");
            var refs = usageFinder.FindReferences(readTransaction, document);
            
            // A null result is treated like an empty list: nothing is checked and the method goes
            // straight on to deleting.
            if (refs == null || refs.Count == 0)
            {
                log.Verbose("Did not find any documents that reference this document");
            }
            else
            {
                foreach (var r in refs)
                {
                    //seenBefore stores doc ids we've already seen in this deletion
                   if (seenBefore.Contains(r.DocumentId)) continue;

                    // `Relationship` is stored as text and parsed into the enum ignoring case. A
                    // name that matches no member makes `Enum.Parse` throw, which aborts the
                    // delete.
                    var rule = deletionRules.GetRule((RelationshipIdentifier)System.Enum.Parse(typeof(RelationshipIdentifier), r.Relationship, true));

                    log.Verbose($"Found {r.DocumentName} ({r.DocumentId}) referencing {document.Id}");
                    log.Info($"Rule: {rule.Explanation}");

                    // Only these three actions are handled; any other value does nothing for this
                    // reference, and the delete continues.
                    switch (rule.DeletionAction)
                    {
                        case DeletionAction.VetoDeletion:
                            // The full reference list is passed along so the veto message can name
                            // every reference that blocks the delete, not just the first.
                            ConditionallyVetoDeletion(rule, document, r, refs, writeTransaction);
                            break;

                        case DeletionAction.SpecialAction:
                            rule.ExecuteSpecialCase(readTransaction, new DeletionContext(eventStore, document.Id, r.DocumentId, document.Name, r.DocumentName, rule.Explanation));
                            break;

                        case DeletionAction.ImplicitlyDelete:
                            // Passing true makes the referencing document's own delete, and its
                            // deletes further down, use the executor returned for true.
                            DeleteRecursive(getExecutor, r.Document, seenBefore, true);
                            break;
                    }
                }
            }          

            // Attachments and activity logs are removed only after every reference has been
            // checked, so a veto leaves them in place.
            if (document is IHaveAttachments withAttachments)
                DeleteAttachments(withAttachments);

            if (document is IHaveActivityLogs withActivityLogs)
                DeleteActivityLogs(withActivityLogs);

            log.Verbose("Deleting: " + document.Id);
            // The document itself is deleted last, after its references, attachments and logs have
            // been handled.
            writeTransaction.Delete(document);
            log.Info("Deleted: " + document.Id);
        }

        /// <summary>
        /// Throws only when the rule's condition holds for this reference. The message is built by
        /// the rule's formatter from a context that holds only the references meeting the
        /// condition.
        /// </summary>
        void ConditionallyVetoDeletion(DeletionRule rule, IDocument document, ReferencingDocument reference, System.Collections.Generic.List<ReferencingDocument> allReferences, IOctopusQueryExecutor queryExecutor)
        {
            if (rule.CheckVetoCondition(document, reference))
                throw new System.Exception("Cannot delete this object:  " + rule.Formatter(new VetoContext(queryExecutor, document.Id, allReferences.Where(r => rule.CheckVetoCondition(document, r)))));
        }

        void DeleteActivityLogs(IHaveActivityLogs withActivityLogs)
        {
            log.Verbose("Document has activity logs; deleting");

            foreach (var correlationId in withActivityLogs.CorrelationIds)
            {
                log.Verbose($"Deleting activity log: {correlationId}");
                // Each correlation id has its own log, which is deleted separately.
                logStorage.DeleteLog(correlationId);
            }
        }

        void DeleteAttachments(IHaveAttachments withAttachments)
        {
            log.Verbose("Document has attachments; deleting");

            foreach (var attachmentReference in withAttachments.AttachmentReferences)
            {
                // Attachment references whose key is blank or whitespace are skipped and never
                // passed to the store.
                if (string.IsNullOrWhiteSpace(attachmentReference.Key)) continue;
                
                log.Verbose($"Deleting attachment: {attachmentReference}");
                attachmentStore.Delete(attachmentReference.Key);
            }
        }
    }
}
