/*
 * Carries a request to create a Git credential in a space: the space, a name, an optional
 * description, the username and password details, and optional repository restrictions. The nested
 * NewGitCredentialDetails pairs the username with the password as a SensitiveValue. Each type has
 * a public constructor that sets its required values and a protected parameterless one that sets
 * none.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class CreateGitCredentialCommand: ICommand<CreateGitCredentialCommand, CreateGitCredentialResponse>, ISpaceScoped
{
    protected CreateGitCredentialCommand()
    {
    }
        
    public CreateGitCredentialCommand(SpaceId spaceId, string name, NewGitCredentialDetails details)
    {
        SpaceId = spaceId;
        Name = name;
        Details = details;
    }
        
    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public string Name { get; set; }
    
    /// <summary>
    /// Not set by the constructor, so callers assign it separately.
    /// </summary>
    [Optional]
    public string? Description { get; set; }
    
    [Required]
    public NewGitCredentialDetails Details { get; set; }
    
    /// <summary>
    /// Uses the same restrictions resource that API responses return, with an Enabled flag and
    /// allowed repository strings.
    /// </summary>
    [Optional]
    public GitCredentialRepositoryRestrictionsResource? RepositoryRestrictions { get; set; }

    public class NewGitCredentialDetails
    {
        protected NewGitCredentialDetails()
        {
        }

        public NewGitCredentialDetails(string username, SensitiveValue password)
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
