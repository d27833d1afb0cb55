/*
 * Requests a retry of an existing Git runbook run. The run to retry is identified by its space,
 * project and run id, and all three are required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class RetryGitRunbookRunCommand: ICommand<RetryGitRunbookRunCommand, RetryGitRunbookRunResponse>, ISpaceScoped
    {
        public RetryGitRunbookRunCommand(
            SpaceId spaceId,
            ProjectId projectId,
            RunbookRunId runbookRunId
        )
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            RunbookRunId = runbookRunId;
        }

        /// <summary>
        /// The protected constructor lets binders create an empty command before the setters are
        /// filled. Callers in code go through the public constructor instead.
        /// </summary>
        protected RetryGitRunbookRunCommand() { } //For auto binding

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }
        
        [Required]
        public RunbookRunId RunbookRunId { get; set; }
    }
}
