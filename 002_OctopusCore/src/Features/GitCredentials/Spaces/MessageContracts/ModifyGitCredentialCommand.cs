/*
 * Carries a change to a space Git credential: which credential, its new name, an optional
 * description, optional repository restrictions, and the username and password details.
 * ModifyGitCredentialCommandHandler applies every field to the stored model. A null
 * RepositoryRestrictions leaves the stored restrictions as they are, and the password must report
 * HasValue and must not be an empty string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;

[MessageContract]
public class ModifyGitCredentialCommand : ICommand<ModifyGitCredentialCommand, ModifyGitCredentialResponse>, ISpaceScoped
{
    public ModifyGitCredentialCommand(SpaceId spaceId, GitCredentialId id, string name, ModifyGitCredentialDetails? details)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
        Details = details;
    }

    protected ModifyGitCredentialCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    [Required]
    public GitCredentialId Id { get; set; }
    
    [Required]
    public string Name { get; set; }
    
    /// <summary>
    /// Not set by the constructor, so callers assign it separately.
    /// </summary>
    [Optional]
    public string? Description { get; set; }
    
    [Optional]
    public GitCredentialRepositoryRestrictionsResource? RepositoryRestrictions { get; set; }
    
    [Required]
    public ModifyGitCredentialDetails? Details { get; set; }

    public class ModifyGitCredentialDetails
    {
        protected ModifyGitCredentialDetails()
        {
        }

        /// <summary>
        /// Both values are required. The password arrives as a SensitiveValue, and the handler
        /// reads its HasValue and NewValue.
        /// </summary>
        public ModifyGitCredentialDetails(string username, SensitiveValue password)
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
