/*
 * Event carrying the ID of a modified Git credential, published by
 * ModifyGitCredentialCommandHandler after it stores a change. Id has no setter, so only the public
 * constructor gives it a value.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[Obsolete($"Remodelling of Git credential management has rendered this event Obsolete.")]
[MessageContract]
public class GitCredentialModifiedEvent : IEvent
{
    public GitCredentialModifiedEvent(GitCredentialId id)
    {
        Id = id;
    }

    protected GitCredentialModifiedEvent()
    {
    }

    [Required]
    public GitCredentialId Id { get; }
}
