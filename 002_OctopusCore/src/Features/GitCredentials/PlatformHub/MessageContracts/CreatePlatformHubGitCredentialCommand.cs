/*
 * Message contract for creating a system-scoped Platform Hub git credential. It carries a name and
 * username and password details, plus an optional description and repository restrictions; the
 * Required and Optional attributes mark which fields must be supplied.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts;

[MessageContract]
public class CreatePlatformHubGitCredentialCommand : ICommand<CreatePlatformHubGitCredentialCommand, CreatePlatformHubGitCredentialResponse>, ISystemScoped
{
    /// <summary>
    /// This constructor and the one in the nested details class allow construction without
    /// arguments, leaving required properties unset until they are assigned.
    /// </summary>
    protected CreatePlatformHubGitCredentialCommand()
    {
    }

    /// <summary>
    /// Description and RepositoryRestrictions are not constructor parameters and must be set
    /// through their properties.
    /// </summary>
    public CreatePlatformHubGitCredentialCommand( string name, NewPlatformHubGitCredentialDetails details)
    {
        Name = name;
        Details = details;
    }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Required]
    public NewPlatformHubGitCredentialDetails Details { get; set; }

    [Optional]
    public GitCredentialRepositoryRestrictionsResource? RepositoryRestrictions { get; set; }

    public class NewPlatformHubGitCredentialDetails
    {
        protected NewPlatformHubGitCredentialDetails()
        {
        }

        public NewPlatformHubGitCredentialDetails(
            string username,
            SensitiveValue password)
        {
            Username = username;
            Password = password;
        }

        [Required]
        public string Username { get; set; }

        [Required]
        public SensitiveValue Password { get; set; }
    }
}
