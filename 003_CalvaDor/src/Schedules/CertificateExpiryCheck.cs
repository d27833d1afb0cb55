/*
 * Finds certificates that have expired or will expire within 20 days, in every space, and records
 * at most one event of each expiry tier per certificate. Trigger opens one read transaction,
 * visits each space and streams matching unarchived certificates to CheckCertificateExpiry. That
 * method loads the certificate's earlier expiry events and picks one tier from the embedded X.509
 * expiry: expired, within 10 days, or within 20 days. CreateEvent writes and commits each new
 * event in its own transaction, apart from the read transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Schedules
{
    // ReSharper disable once UnusedMember.Global
    public class CertificateExpiryCheck : IScheduledTask
    {
        private const string LogCorrelationId = "ScheduledTasks_CertificateExpiryCheck";
        private readonly LogContext taskLogContext;
        private readonly IOctopusRelationalStore store;
        private readonly IClock clock;
        private readonly IEventStore eventStore;
        private readonly ILogWithContext log = Octopus.Shared.Diagnostics.Log.Octopus();
        /// <summary>
        /// These are the categories this task writes; earlier events are filtered to them so a tier
        /// already reported is not written again.
        /// </summary>
        private static readonly List<EventCategory> CertificateEventCategories = new List<EventCategory> { EventCategory.CertificateExpiring, EventCategory.CertificateExpiringSoon, EventCategory.CertificateExpired};

        public CertificateExpiryCheck(IOctopusRelationalStore store, IClock clock, IEventStore eventStore)
        {
            this.store = store;
            this.clock = clock;
            this.eventStore = eventStore;
            taskLogContext = new LogContext(LogCorrelationId);
        }
        
        public void Trigger()
        {
            using (log.WithinBlock(taskLogContext))
            {
                // This transaction is only read from and never committed; events are written
                // through CreateEvent's separate transactions.
                using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "CertificateExpiryCheck"))
                {
                    var spaces = transaction.TableQuery<Space>().ToList();
                    foreach (var space in spaces)
                    {
                        var octopusRelationalTransaction = transaction.ForSpace(space);
                        // The filter has no lower bound, so already expired certificates match
                        // too. It uses DateTimeOffset.UtcNow and the stored NotAfter column, while
                        // the tiers below use the injected clock and the embedded certificate.
                        var unexpiredCertificate = octopusRelationalTransaction.Query<Certificate>()
                            .Where("[Archived] IS NULL")
                            .Where("[NotAfter] <= @threshold")
                            .Parameter("threshold", DateTimeOffset.UtcNow.AddDays(20));

                        foreach (var certificate in unexpiredCertificate.Stream())
                        {
                            CheckCertificateExpiry(octopusRelationalTransaction, certificate);
                        }
                    }
                }
            }
        }

        void CheckCertificateExpiry(IOctopusQueryExecutor transaction, Certificate certificate)
        {
            // Events that occurred before the certificate's Created time are ignored, so only
            // events raised since that time block a repeat.
            var events = transaction.Query<Event>()
                .Where("([Id] IN (SELECT er.EventId from EventRelatedDocument er WHERE er.RelatedDocumentId = @certificateId)) AND ([Category] IN @certificateEventCategories) AND ([Occurred] >= @certificateCreated)")
                .Parameter("certificateId", certificate.Id)
                .Parameter("certificateEventCategories", CertificateEventCategories)
                .Parameter("certificateCreated", certificate.Created.ToUniversalTime())
                .ToList();

            var certificateData = certificate.CertificateEmbeddedData();
            // Tiers are tested from most to least severe and each one returns. For example, with 7
            // days left the expired test fails and the 10-day test passes, so
            // CertificateExpiringSoon is written unless one exists; the 20-day tier is never
            // reached.
            if(certificateData.X509Certificate.NotAfter < clock.GetUtcTime())
            {
                if (events.All(e => e.Category != EventCategory.CertificateExpired))
                {
                    CreateEvent(certificate, EventCategory.CertificateExpired, isExpired: true);
                }
                
                return;
            }
            
            if (certificateData.X509Certificate.NotAfter <= clock.GetUtcTime().AddDays(10))
            {
                if (events.All(e => e.Category != EventCategory.CertificateExpiringSoon))
                {
                    CreateEvent(certificate, EventCategory.CertificateExpiringSoon);
                }
                
                return;
            }

            // This tier covers certificates with more than 10 and at most 20 days left.
            if (certificateData.X509Certificate.NotAfter <= clock.GetUtcTime().AddDays(20))
            {
                if (events.All(e => e.Category != EventCategory.CertificateExpiring))
                {
                    CreateEvent(certificate, EventCategory.CertificateExpiring);
                }
            }
        }

        /// <summary>
        /// isExpired only switches the sentence wording; the category is passed separately.
        /// </summary>
        void CreateEvent(Certificate certificate, EventCategory eventCategory, bool isExpired = false)
        {
            var certificatedData = certificate.CertificateEmbeddedData();

            // NotAfter is shown in the server's local time zone, and the zzz specifier adds the
            // offset.
            var localDateSentence = isExpired
                ? $" expired on {certificatedData.X509Certificate.NotAfter.ToLocalTime():dddd, dd MMMM yyyy HH:mm zzz}"
                : $" will expire on {certificatedData.X509Certificate.NotAfter.ToLocalTime():dddd, dd MMMM yyyy HH:mm zzz}";

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, null))
            {
                var ev = Event.Build(eventCategory, certificate.SpaceId)
                    .Append("Certificate ")
                    .AppendReference(certificate.Name, certificate.Id)
                    .Append(localDateSentence)
                    .Build();

                // The duplicate check finds events through EventRelatedDocument rows for the
                // certificate id, so this event must be related to the certificate for later runs
                // to skip it.
                eventStore.Store(transaction, ev, certificate);
                transaction.Commit();
            }
        }
    }
}
