using Octopus.Core.Persistence.ChangeTracking;

namespace Octopus.Core.Auditing;

/// <summary>
/// Indicates if changes to a document should be audited,
/// </summary>
public interface IDocumentChangeAuditor
{
    /// <summary>
    /// Returning false keeps this change out of the audit trail.
    /// </summary>
    bool ShouldAuditChange(ChangeEntry changeEntry);
}
