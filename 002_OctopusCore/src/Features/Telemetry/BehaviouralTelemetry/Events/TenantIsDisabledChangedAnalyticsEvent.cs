/*
 * Records that a tenant's disabled flag changed. Only the anonymized tenant and space ids are
 * stored; the new flag value is not part of the event.
 */
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class
    TenantIsDisabledChangedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    /// <summary>
    /// The user id passed in becomes the event's user through the base constructor.
    /// </summary>
    public TenantIsDisabledChangedAnalyticsEvent(UserId userId,
        TenantId tenantId,
        SpaceId spaceId,
        DateTimeOffset time
    )
        : base("Tenant IsDisabled Changed", userId, time)
    {
        SetAnonymizedEventProperty("Tenant Id", tenantId.Value);
        SetAnonymizedEventProperty("Space Id", spaceId.Value);
    }
}
