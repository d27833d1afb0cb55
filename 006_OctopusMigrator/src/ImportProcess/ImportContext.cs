/*
 * Bundles the state that one import run passes to importers: configuration values copied at
 * construction, the database transaction, the source of imported documents, the identity map, the
 * exporting server's metadata and a fresh result that collects errors and explanations.
 */
using System;
using Nevermore;
using Octopus.Migrator.ExportProcess;

namespace Octopus.Migrator.ImportProcess
{
    public class ImportContext
    {
        public ImportContext(ImporterConfiguration configuration, IRelationalTransaction transaction, IImportedDocumentSource backup, IIdentityMap identityMap, ServerMetadata exportServerMetadata)
        {
            ExportServerMetadata = exportServerMetadata;
            Transaction = transaction;
            ImportCommitBehavior = configuration.CommitBehavior;
            ExistingDocumentAction = configuration.ExistingDocumentAction;
            Oldest = configuration.Oldest;
            Backup = backup;
            IdentityMap = identityMap;
            // Each context starts with an empty result; MatchImportedDocument, for example, adds
            // key-collision errors and explanations to it.
            Result = new ImportResult();
        }

        public readonly ServerMetadata ExportServerMetadata;
        public readonly IIdentityMap IdentityMap;
        public readonly ImportResult Result;
        public readonly IRelationalTransaction Transaction;
        public readonly ImportCommitBehavior ImportCommitBehavior;
        public readonly ExistingDocumentAction ExistingDocumentAction;
        public readonly IImportedDocumentSource Backup;
        public readonly DateTimeOffset Oldest;
    }
}
