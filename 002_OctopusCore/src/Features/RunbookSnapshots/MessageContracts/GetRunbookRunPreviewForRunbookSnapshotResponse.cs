/*
 * Reply to GetRunbookRunPreviewForRunbookSnapshotRequest, wrapping one RunbookRunPreviewResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunPreviewForRunbookSnapshotResponse
    {
        /// <summary>
        /// Parameterless constructor, so an instance can be created without a preview and filled in
        /// later through the required RunbookRunPreview setter.
        /// </summary>
        protected GetRunbookRunPreviewForRunbookSnapshotResponse()
        {
        }

        public GetRunbookRunPreviewForRunbookSnapshotResponse(
            RunbookRunPreviewResource runbookRunPreview
        )
        {
            RunbookRunPreview = runbookRunPreview;
        }

        [Required]
        public RunbookRunPreviewResource RunbookRunPreview { get; set; } = null!;
    }
}
