/*
 * Reply contracts for expired toggles: an array of entries, each carrying a toggle's name, owner,
 * enabled state and removal instant. Both types expose protected parameterless constructors and
 * private setters, so other code fills them only through the public constructors.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;

[MessageContract]
public class GetExpiredFeatureTogglesResponse
{
    protected GetExpiredFeatureTogglesResponse()
    {
    }

    public GetExpiredFeatureTogglesResponse(ExpiredFeatureToggle[] expiredFeatureToggles)
    {
        ExpiredFeatureToggles = expiredFeatureToggles;
    }
    
    [Required]
    public ExpiredFeatureToggle[] ExpiredFeatureToggles { get; private set; }
}

public class ExpiredFeatureToggle
{
    protected ExpiredFeatureToggle()
    {
    }

    public ExpiredFeatureToggle(string name, string owner, bool isEnabled, Instant expiredAt)
    {
        Name = name;
        Owner = owner;
        IsEnabled = isEnabled;
        ExpiredAt = expiredAt;
    }
    
    public string Name { get; private set; }
    public string Owner { get; private set; }
    public bool IsEnabled { get; private set; }
    /// <summary>
    /// Holds the toggle's ToBeRemovedBy value, the instant it became due, rather than when it was
    /// detected.
    /// </summary>
    public Instant ExpiredAt { get; private set; }
}
