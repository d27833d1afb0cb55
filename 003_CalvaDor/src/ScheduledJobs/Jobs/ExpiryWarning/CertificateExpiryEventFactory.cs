/*
 * Builds the expiry event for a certificate from its current warning stage. The stage selects the
 * event category, and the certificate's NotAfter time, shown in the server's local time zone, goes
 * into a message saying it expired or will expire. Unlike the API key event, this one is scoped to
 * the certificate's space and links the certificate by name and id.
 */
using System;
using Octopus.Core.Model.Events;
using Certificate = Octopus.Core.Model.Certificate;
using ExpirationWarning = Octopus.Core.Model.ExpirationWarning;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;

/// <summary>
/// Factory for creating <see cref="Certificate"/> expiry warning events.
/// </summary>
public static class CertificateExpiryEventFactory
{
    public static EventBuilder<Certificate> Create(Certificate certificate)
    {
        // Throws InvalidOperationException for any stage other than the three handled ones.
        var category = GetEventCategoryFromCertificate(certificate.ExpirationWarning);
        // NotAfter is not nullable here, unlike ApiKey.Expires, so the date text always has a
        // value.
        var verbiage = certificate.NotAfter.ToLocalTime().ToString("dddd, dd MMMM yyyy HH:mm zzz");
        var stateDescription = category == EventCategory.CertificateExpired ? $" expired on {verbiage}" : $" will expire on {verbiage}";

        return Event.Build(category, certificate.SpaceId)
            .Append("Certificate ").AppendReference(certificate.Name, certificate.Id).Append(stateDescription)
            .ForModel(certificate);
    }

    static EventCategory GetEventCategoryFromCertificate(ExpirationWarning expirationWarning)
    {
        return expirationWarning switch
        {
            ExpirationWarning.FirstWarning => EventCategory.CertificateExpiryFirstWarning,
            ExpirationWarning.SecondWarning => EventCategory.CertificateExpirySecondWarning,
            ExpirationWarning.Expired => EventCategory.CertificateExpired,
            _ => throw new InvalidOperationException($"Cannot create event for {expirationWarning}")
        };
    }
}
