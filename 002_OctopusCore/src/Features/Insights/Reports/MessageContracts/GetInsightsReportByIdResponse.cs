/*
 * Carries the Insights Report resource returned for a get-by-ID request. The public constructor
 * sets Report, while the protected parameterless one leaves it unset until the property is
 * assigned.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    [MessageContract]
    [ExperimentalAttribute]
    public class GetInsightsReportByIdResponse
    {
        public GetInsightsReportByIdResponse(InsightsReportResource report)
        {
            Report = report;
        }

        protected GetInsightsReportByIdResponse() { }
        
        /// <summary>
        /// The Insights Report
        /// </summary>
        [Required]
        public InsightsReportResource Report { get; set; } = null!;
    }
}
