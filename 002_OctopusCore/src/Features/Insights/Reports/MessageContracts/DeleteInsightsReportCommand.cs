using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    /// <summary>
    ///     Deletes an Insights Report
    /// </summary>
    [MessageContract]
    [ExperimentalAttribute]
    public class DeleteInsightsReportCommand: ICommand<DeleteInsightsReportCommand, DeleteInsightsReportResponse>
    {
        /// <summary>
        /// Both IDs are required. The report is identified within the given space.
        /// </summary>
        public DeleteInsightsReportCommand(SpaceId spaceId, InsightsReportId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Serialization constructor; the IDs are left unset until deserialized.
        /// </summary>
        protected DeleteInsightsReportCommand() { }

        /// <summary>
        ///     The ID of the Space in which to delete the Insights Report. Required.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        ///     The ID of the Insights Report to delete. Required.
        /// </summary>
        [Required]
        public InsightsReportId Id { get; set; }
    }
}
