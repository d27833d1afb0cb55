/*
 * Instance-level feature toggle recording its owning team and removal deadline; it does not
 * override the default value set by the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class MessageBusEndpointFeatureToggle: InstanceFeatureToggle
{
    public MessageBusEndpointFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }
    
    public override string Owner => "Backend Foundations Team";
    
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
