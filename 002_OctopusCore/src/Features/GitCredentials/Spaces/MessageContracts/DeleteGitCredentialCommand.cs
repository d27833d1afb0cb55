/*
 * Names the Git credential to delete by space ID and credential ID, and both are required. SpaceId
 * is the property through which the command meets ISpaceScoped. The protected constructor leaves
 * both values unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class DeleteGitCredentialCommand : ICommand<DeleteGitCredentialCommand, DeleteGitCredentialResponse>, ISpaceScoped
{
    public DeleteGitCredentialCommand(SpaceId spaceId, GitCredentialId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected DeleteGitCredentialCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public GitCredentialId Id { get; set; }
}
