/*
 * Git credential stored in the PlatformHub schema's GitCredential table. Names must be unique
 * across that table, and the type may live in the system partition.
 */
namespace Octopus.Core.Model.GitCredentials.PlatformHub;

using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// A GitCredential that is stored in the PlatformHub schema
/// </summary>
[Table("GitCredential", Schema = "PlatformHub")]
[UniqueConstraint(
    "PlatformHubGitCredentialUniqueName",
    "A git credential with this name already exists. Please choose a different name.",
    nameof(Name))]
[CanBeInSystemPartition]
public class PlatformHubGitCredential : GitCredential, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// No state of its own; id, name and details all go to the GitCredential base.
    /// </summary>
    public PlatformHubGitCredential(string id, string name, GitCredentialDetails details) : base(id, name, details)
    {
    }
}
