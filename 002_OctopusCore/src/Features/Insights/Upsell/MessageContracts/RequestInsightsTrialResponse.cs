/*
 * An empty response returned once a trial request completes.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.Upsell.MessageContracts;

[MessageContract]
public class RequestInsightsTrialResponse
{
}
