/*
 * System-scoped command contract for changing an existing Platform Hub git credential by id. It
 * sets the name, an optional description, optional repository restrictions and details reused from
 * the space-level ModifyGitCredentialCommand. The handler always applies RepositoryRestrictions,
 * so leaving it null disables restrictions.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class ModifyPlatformHubGitCredentialCommand : ICommand<ModifyPlatformHubGitCredentialCommand, ModifyPlatformHubGitCredentialResponse>, ISystemScoped
{
    public ModifyPlatformHubGitCredentialCommand(
        GitCredentialId id,
        string name,
        ModifyGitCredentialCommand.ModifyGitCredentialDetails details)
    {
        Id = id;
        Name = name;
        Details = details;
    }

    protected ModifyPlatformHubGitCredentialCommand()
    {
    }

    [Required]
    public GitCredentialId Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public GitCredentialRepositoryRestrictionsResource? RepositoryRestrictions { get; set; }

    /// <summary>
    /// The Password in these details must carry an action; the handler rejects a missing one.
    /// </summary>
    [Required]
    public ModifyGitCredentialCommand.ModifyGitCredentialDetails Details { get; set; }
}
