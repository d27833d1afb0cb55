/*
 * Defines a space-scoped request naming a space and a project, and a response that returns two
 * arrays of runbook summaries: one for published runbooks and one for draft runbooks.
 * RunbookSummary pairs a runbook id with its name as plain strings.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class ConvertRunbookToGitSummaryRequest : IRequest<ConvertRunbookToGitSummaryRequest,
        ConvertRunbookToGitSummaryResponse>,ISpaceScoped
    {
        public ConvertRunbookToGitSummaryRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        protected ConvertRunbookToGitSummaryRequest()
        {
        }

        /// <summary>
        /// Both ids carry the data-annotation Required attribute, so a request built through the
        /// protected constructor fails validation until they are set.
        /// </summary>
        [Required] public SpaceId SpaceId { get; set; }

        [Required] public ProjectId ProjectId { get; set; }
    }

    [MessageContract]
    public class ConvertRunbookToGitSummaryResponse
    {
        public ConvertRunbookToGitSummaryResponse(RunbookSummary[] publishedRunbooks, RunbookSummary[] draftRunbooks)
        {
            PublishedRunbooks = publishedRunbooks;
            DraftRunbooks = draftRunbooks;
        }

        protected ConvertRunbookToGitSummaryResponse()
        {
        }

        /// <summary>
        /// Required only rejects null, so an empty array passes validation.
        /// </summary>
        [Required] public RunbookSummary[] PublishedRunbooks { get; set; }

        [Required] public RunbookSummary[] DraftRunbooks { get; set; }
    }

    public class RunbookSummary
    {
        public RunbookSummary(string runbookId, string runbookName)
        {
            RunbookId = runbookId;
            RunbookName = runbookName;
        }

        protected RunbookSummary()
        {
        }

        /// <summary>
        /// Plain strings rather than typed ids, with no Required marker.
        /// </summary>
        public string RunbookId { get; set; }
        public string RunbookName { get; set; }
    }
}
