/*
 * An empty command whose declared response type is RequestInsightsTrialResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.Upsell.MessageContracts;

[MessageContract]
public class RequestInsightsTrialCommand : ICommand<RequestInsightsTrialCommand, RequestInsightsTrialResponse>
{
}
