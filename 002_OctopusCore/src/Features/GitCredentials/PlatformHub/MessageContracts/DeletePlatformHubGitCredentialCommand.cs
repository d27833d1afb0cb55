/*
 * System-scoped command contract that names by required id the Platform Hub git credential to
 * delete, answered with an empty DeletePlatformHubGitCredentialResponse as its ICommand type
 * arguments declare.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class DeletePlatformHubGitCredentialCommand : ICommand<DeletePlatformHubGitCredentialCommand, DeletePlatformHubGitCredentialResponse>, ISystemScoped
{
    public DeletePlatformHubGitCredentialCommand(GitCredentialId id)
    {
        Id = id;
    }

    protected DeletePlatformHubGitCredentialCommand()
    {
    }

    [Required]
    public GitCredentialId Id { get; set; }
}
