/*
 * Empty response for a completed Insights Report delete command; it carries no data.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts
{
    [MessageContract]
    [ExperimentalAttribute]
    public class DeleteInsightsReportResponse
    {
    }
}
