using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    /// <summary>
    ///     Gets an Insights Report by ID.
    /// </summary>
    [MessageContract]
    [ExperimentalAttribute]
    public class GetInsightsReportByIdRequest : IRequest<GetInsightsReportByIdRequest, GetInsightsReportByIdResponse>
    {
        /// <summary>
        /// The space ID scopes the lookup of the report ID.
        /// </summary>
        public GetInsightsReportByIdRequest(SpaceId spaceId, InsightsReportId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Serialization constructor; the IDs are filled in by deserialization.
        /// </summary>
        protected GetInsightsReportByIdRequest() { }
        
        /// <summary>
        ///     The ID of the Space containing the Insights Report to request. Required.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        ///     The ID of the Insights Report to request. Required.
        /// </summary>
        [Required]
        public InsightsReportId Id { get; set; }
    }
}
