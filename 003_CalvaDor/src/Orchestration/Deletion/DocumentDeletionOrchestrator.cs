/*
 * Deletes a document by ID together with whatever its deletion rules say should happen to the
 * documents that reference it, and logs each step under child activities. Receive starts the work
 * with one case-insensitive set of visited IDs, and that set is shared by every recursive call.
 * Delete loads the document in its own session and removes its attachments and activity logs. It
 * then queries the referenced-documents index and applies the rule for each referrer before it
 * deletes and saves the document itself. Because referrers marked for recursion are handled first,
 * a chain where C references B and B references A is removed in the order C, then B, then A.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deletion;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Platform.Documents.Persistence.Indexes;
using Pipefish;
using Raven.Client;
using Raven.Client.Linq;
using System.Collections.Generic;

#pragma warning disable CS1591

namespace CalvaDor.Orchestration.Deletion
{
    [Description("Document Deletion")]
    public class DocumentDeletionOrchestrator : TransientActor,
        ICreatedBy<StartDocumentDeletionCommand>, 
        IReceive<StartDocumentDeletionCommand>
    {
        private readonly IDocumentStore store;
        private readonly IActivityLogStorage activityLogStorage;
        private readonly ISupervisedActivity supervised;

        public DocumentDeletionOrchestrator(IDocumentStore store, IActivityLogStorage activityLogStorage)
        {
            this.store = store;
            this.activityLogStorage = activityLogStorage;

            supervised = RegisterAspect<SupervisedActivity>();
        }

        public void Receive(StartDocumentDeletionCommand command)
        {
            // Ordinal, case-insensitive comparison treats IDs that differ only by case as the same
            // document; without the set, two documents that reference each other would recurse
            // forever.
            var seenBefore = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var reference = supervised.Activity.CreateChild("Delete: " + command.DocumentId);

            Delete(command.DocumentId, reference, seenBefore);

            // Reached whenever Delete returns without throwing, including when the document was
            // not found and only a warning was logged.
            supervised.SucceedWithInfo("Deletion complete");
        }

        private void Delete(string documentId, LoggerReference logger, HashSet<string> seenBefore)
        {
            // The ID is recorded before any work, so a referrer that points back here is skipped
            // instead of being deleted again.
            seenBefore.Add(documentId);

            using (var session = store.SafeOpenSession())
            {
                supervised.Activity.Verbose(logger, "Loading document: " + documentId);
                
                // "Object" should do it because we don't want deletion rules that are based
                // on base types to be talking about attachments and activity logs
                var document = session.Load<object>(documentId);

                // A missing document leaves its referrers untouched, and Receive still reports
                // success.
                if (document == null)
                {
                    supervised.Activity.WarnFormat(logger, "No document with ID '{0}' was found in the database.", documentId);
                    supervised.Activity.Finished(logger);
                    return;
                }

                // Attachments and activity logs are removed through the store and the log storage
                // rather than through this session, so they are not part of the SaveChanges at the
                // end.
                var hasAttachments = document as IHaveAttachments;
                if (hasAttachments != null)
                {
                    supervised.Activity.Verbose(logger, "Document has attachments; deleting");
                    foreach (var attachmentKey in hasAttachments.AttachmentKeys)
                    {
                        supervised.Activity.Verbose(logger, "Deleting attachment: " + attachmentKey);
                        store.DatabaseCommands.DeleteAttachment(attachmentKey, null);
                    }
                }

                var hasActivityLogs = document as IHaveActivityLogs;
                if (hasActivityLogs != null)
                {
                    supervised.Activity.Verbose(logger, "Document has activity logs; deleting");
                    foreach (var correlationId in hasActivityLogs.CorrelationIds)
                    {
                        supervised.Activity.Verbose(logger, "Deleting activity log: " + correlationId);
                        activityLogStorage.DeleteLog(correlationId);
                    }
                }

                supervised.Activity.Verbose(logger, "Finding documents that reference this document");

                // The query fetches every index entry whose References list contains this ID and
                // maps each one to its referrer's ID, name and relationship.
                var indexQueryResult = session.Query<ReferencedDocumentsIndex.Result, ReferencedDocumentsIndex>()
                    .WaitForAges()
                    .AsProjection<ReferencedDocumentsIndex.Result>()
                    .Where(r => r.References.Any(p => p == documentId))
                    .FetchAllUnsynchronized();

                var referencingDocuments = indexQueryResult
                    .Select(r => r.AsReferencingDocument())
                    .ToList();

                if (referencingDocuments.Count == 0)
                {
                    supervised.Activity.Verbose(logger, "Did not find any documents that reference this document");
                }
                else
                {
                    foreach (var referencingDocument in referencingDocuments)
                    {
                        //skip delete as we already deleting
                        if (seenBefore.Contains(referencingDocument.DocumentId))
                            continue;

                        var referenceSourceLogger = supervised.Activity.CreateChild(logger, "Referenced by: " + referencingDocument.DocumentName + " (" + referencingDocument.DocumentId + ")");
                        // The rule is chosen only by the kind of relationship, not by the
                        // particular document.
                        var rule = DeletionRules.GetRule(referencingDocument.Relationship);

                        supervised.Activity.VerboseFormat(referenceSourceLogger, "Found {0} ({1}) referencing {2}",
                            referencingDocument.DocumentName, referencingDocument.DocumentId, documentId);
                        supervised.Activity.InfoFormat(referenceSourceLogger, "Rule: " + rule.Explanation);

                        // Cancel only logs a warning and closes the referrer's log, and the
                        // document below is still deleted; values not listed here fall through
                        // without any action.
                        switch (rule.DeletionAction)
                        {
                            case DeletionAction.Cancel:
                                supervised.Activity.Warn(referenceSourceLogger, "The deletion should not have been allowed (please see the rule above). The system may be in a corrupt state.");
                                supervised.Activity.Finished(referenceSourceLogger);
                                break;
                            case DeletionAction.SpecialCase:
                                HandleSpecialCase(documentId, rule, referencingDocument, referenceSourceLogger);
                                break;
                            case DeletionAction.RemoveReferenceAndRecurse:
                                // The recursion shares seenBefore and opens its own session, so
                                // the referrer and its own referrers are saved as deleted before
                                // this document is.
                                Delete(referencingDocument.DocumentId, referenceSourceLogger, seenBefore);
                                break;
                        }
                    }
                }

                supervised.Activity.Verbose(logger, "Deleting document: " + documentId);

                // The delete is saved only after every referrer has been handled, so an exception
                // in a nested call leaves this document in place.
                session.Delete(document);
                session.SaveChanges();

                supervised.Activity.Info(logger, "Deleted: " + documentId);
                supervised.Activity.Finished(logger);
            }
        }

        /// <summary>
        /// Runs the rule's special case in a fresh session and saves it at once, before the caller
        /// deletes the referenced document. The rule receives the ID being deleted and the
        /// referrer's ID.
        /// </summary>
        private void HandleSpecialCase(string documentId, DeletionRule rule, ReferencingDocument referencingDocument, LoggerReference logger)
        {
            using (var session = store.SafeOpenSession())
            {
                rule.ExecuteSpecialCase(new DeletionContext(session, documentId, referencingDocument.DocumentId));
                session.SaveChanges();
            }

            supervised.Activity.Finished(logger);
        }
    }
}
