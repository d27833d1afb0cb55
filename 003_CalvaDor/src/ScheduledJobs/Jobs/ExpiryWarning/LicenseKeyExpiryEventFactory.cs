/*
 * Builds the expiry event for the installation's license key. The caller supplies the warning
 * stage, which selects the event category, and the expiry date, which goes into a message saying
 * the key expired or will expire. The event has no space and no model attached.
 */
using System;
using NodaTime;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Installation;
using ExpirationWarning = Octopus.Core.Model.ExpirationWarning;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;

/// <summary>
/// Factory for creating <see cref="LicenseKey"/> expiry warning events.
/// </summary>
public class LicenseKeyExpiryEventFactory
{
    public static EventBuilder Create(License license, LocalDate? licenseExpiry, ExpirationWarning expirationWarning)
    {
        var category = GetEventCategoryFromLicenseKey(expirationWarning);
        // A null expiry date leaves the date text empty. A date is converted to midnight of that
        // day, so the time part always reads 00:00.
        var expires = licenseExpiry?.ToDateTimeUnspecified().ToString("dddd, dd MMMM yyyy HH:mm zzz");
        var verbiage = category == EventCategory.LicenseKeyExpired ? $" expired on {expires}" : $" will expire on {expires}";

        return Event.Build(category, null).Append("License Key").Append(verbiage);
    }
    
    /// <summary>
    /// Throws InvalidOperationException for any stage other than the three handled ones. It is
    /// internal so LicenseKeyExpiryEventRaiser can look up earlier events of the same category.
    /// </summary>
    internal static EventCategory GetEventCategoryFromLicenseKey(ExpirationWarning expirationWarning)
    {
        return expirationWarning switch
        {
            ExpirationWarning.FirstWarning => EventCategory.LicenseKeyExpiryFirstWarning,
            ExpirationWarning.SecondWarning => EventCategory.LicenseKeyExpirySecondWarning,
            ExpirationWarning.Expired => EventCategory.LicenseKeyExpired,
            _ => throw new InvalidOperationException($"Cannot create event for {expirationWarning}")
        };
    }
}
