/*
 * Enums for how an import ends (commit, commit despite validation errors, rollback) and for the
 * raw-log scope.
 */
using Octopus.Migrator.DocumentImporters;

namespace Octopus.Migrator.ImportProcess
{
    public enum ImportCommitBehavior
    {
        CommitDespiteValidationErrors,
        Commit,
        Rollback,
    }

    public enum RawLogImportBehaviour
    {
        Default,
        OnlyLogs,
        NoLogs,
    }
}
