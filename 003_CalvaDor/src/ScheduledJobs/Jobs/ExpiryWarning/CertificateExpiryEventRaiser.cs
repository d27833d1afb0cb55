/*
 * Scans certificates that are not archived and not yet marked Expired. For each one within the
 * first-warning window, it advances the warning stage and records an expiry event. Certificates
 * with invalid metadata are reported to the task log with their error and skipped. The clock is
 * read once per run, and that instant drives both the window and each stage update; the event is
 * stored before the certificate with its new stage is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;
using Serilog;
using Certificate = Octopus.Core.Model.Certificate;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;

public class CertificateExpiryEventRaiser
{
    readonly IClock clock;
    readonly IRawEventStore eventStore;
    readonly IDocumentStore<Certificate, string> certificateDocumentStore;
    readonly IOctopusQueryExecutor octopusQueryExecutor;
    readonly ILogger logger;

    public CertificateExpiryEventRaiser(IClock clock,
        IRawEventStore eventStore,
        IDocumentStore<Certificate, string> certificateDocumentStore,
        IOctopusQueryExecutor octopusQueryExecutor,
        ILogger logger)
    {
        this.eventStore = eventStore;
        this.clock = clock;
        this.certificateDocumentStore = certificateDocumentStore;
        this.octopusQueryExecutor = octopusQueryExecutor;
        this.logger = logger;
    }

    // this should only be called underneath of an aggregate lock
    public async Task RaiseExpiryEvents(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var utcNow = clock.GetUtcTime();
        var applicableCertificates = await GetCertificatesToRaiseEventsFor(cancellationToken);

        // The window is checked in memory, not in the query: with FirstWarningDays of 14, a
        // certificate whose NotAfter is 20 days out is skipped this run.
        var thresholdForFirstWarning = utcNow.AddDays(Certificate.FirstWarningDays);

        foreach (var certificate in applicableCertificates)
        {
            // Nothing is saved for an invalid certificate, so it is warned about again on every
            // run while it stays invalid.
            if (certificate.CertificateMetadata is InvalidCertificateMetadata invalidCertificateMetadata)
            {
                taskLog.Warn($"Certificate {certificate.Name} is invalid: {invalidCertificateMetadata.ErrorMessage}.");
                continue;
            }

            // The short-circuit order matters: the stage is only touched for certificates inside
            // the window. Certificates whose stage did not change get no event and no save.
            if (certificate.NotAfter > thresholdForFirstWarning || !certificate.TryUpdateExpirationWarning(utcNow))
                continue;

            var @event = CertificateExpiryEventFactory.Create(certificate);
            await eventStore.StoreAsync(octopusQueryExecutor, @event, cancellationToken);
            await certificateDocumentStore.Update(certificate, cancellationToken);
            logger.Information("Certificate {Certificate} had event of type {WarningEvent} raised", certificate.Id, @event.Category);
        }
    }

    async Task<IReadOnlyCollection<Certificate>> GetCertificatesToRaiseEventsFor(CancellationToken cancellationToken)
    {
        // Loads every unarchived, not-yet-expired certificate; the date filter is applied
        // afterwards in RaiseExpiryEvents.
        return await certificateDocumentStore.Query()
            .Where(c => c.Archived == null)
            .Where(c => c.ExpirationWarning != Octopus.Core.Model.ExpirationWarning.Expired)
            .ToListAsync(cancellationToken);
    }
}
