/*
 * Empty reply that signals a trial request completed without throwing.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.FeatureTrial.Bff.MessageContracts;

[MessageContract]
public class RequestFeatureTrialBffResponse
{
}
