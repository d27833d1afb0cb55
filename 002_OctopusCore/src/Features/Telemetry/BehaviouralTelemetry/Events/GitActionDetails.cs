/*
 * Record of the Git details of one deployment action: repository URL, credential kind and
 * identifier, the Git references used, the detected hosting source and statistics about the
 * configured file paths.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.GitCredentials;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public record GitActionDetails(
    string? Url,
    GitCredentialType? CredentialType,
    GitCredentialId? GitCredentialId,
    List<GitReferenceDetails> GitReferenceDetails,
    string? GitSource,
    int PathCount,
    bool VariablesInPaths,
    string? GlobPathsUsed)
{
    /// <summary>
    /// SingleOrDefault returns null when no reference is primary and throws when more than one is.
    /// </summary>
    public GitReferenceDetails? GetPrimaryGitReference() => GitReferenceDetails.SingleOrDefault(d => d.IsPrimaryReference);
}
