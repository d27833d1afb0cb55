/*
 * Carries the id of a newly created GitHub App connection back to the caller, with the id marked
 * as required for validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitHub.MessageContracts
{
    public class CreateGitHubAppConnectionResponse
    {
        protected CreateGitHubAppConnectionResponse()
        {
        }

        public CreateGitHubAppConnectionResponse(GitHubAppConnectionId connectionId)
        {
            ConnectionId = connectionId;
        }

        [Required] public GitHubAppConnectionId ConnectionId { get; set; }
    }
}
