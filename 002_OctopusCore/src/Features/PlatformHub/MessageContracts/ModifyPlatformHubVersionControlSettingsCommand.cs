/*
 * Command contract carrying new Platform Hub version control settings: the repository URL,
 * credential usage, default branch and base path, each marked required. Its reply is the settings
 * resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.PlatformHub.MessageContracts
{
    [MessageContract]
    public class ModifyPlatformHubVersionControlSettingsCommand : ICommand<ModifyPlatformHubVersionControlSettingsCommand, PlatformHubVersionControlSettingsResource>, ISystemScoped
    {
        /// <summary>
        /// The protected parameterless constructor leaves every property unset; only the public
        /// constructor fills all four.
        /// </summary>
        protected ModifyPlatformHubVersionControlSettingsCommand()
        {
        }

        public ModifyPlatformHubVersionControlSettingsCommand(string url, GitCredentialUsageResource credentials, GitBranch defaultBranch, GitBasePath basePath)
        {
            Url = url;
            Credentials = credentials;
            DefaultBranch = defaultBranch;
            BasePath = basePath;
        }
        
        /// <summary>
        /// Beyond these attributes, the handler checks the URL, the username/password credentials,
        /// and the Value of the branch and base path itself before saving.
        /// </summary>
        [Required]
        public string Url { get; set; }
        
        [Required]
        public GitCredentialUsageResource Credentials { get; set; }
        
        [Required]
        public GitBranch DefaultBranch { get; set; }
        
        [Required]
        public GitBasePath BasePath { get; set; }
    }
}
