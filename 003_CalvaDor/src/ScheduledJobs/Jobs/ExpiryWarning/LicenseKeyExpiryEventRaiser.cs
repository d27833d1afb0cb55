/*
 * Checks the installation's current license once per run and records at most one expiry event per
 * warning stage. It reads the license in one unit of work and parses it. It stops early if there
 * is no license, if its expiry is more than 20 days away, or if the key reports no warning stage.
 * Otherwise, in a second unit of work, it looks for an earlier event of that stage's category and
 * stores a new one through LicenseKeyExpiryEventFactory only if none exists. No stage is saved on
 * the license itself; the event history alone prevents repeats.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Time;
using Serilog;
using ExpirationWarning = Octopus.Core.Model.ExpirationWarning;
using License = Octopus.Core.Model.Installation.License;

namespace CalvaDor.ScheduledJobs.Jobs.ExpiryWarning
{
    public class LicenseKeyExpiryEventRaiser
    {
        readonly IClock clock;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILogger logger;

        public LicenseKeyExpiryEventRaiser(
            IClock clock,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ILogger logger)
        {
            this.clock = clock;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
        }

        public async Task RaiseExpiryEvents(CancellationToken cancellationToken)
        {
            var now = clock.NowUtcLocalDate();

            var license = await unitOfWorkExecutor.Execute(async (IDocumentStore<License, string> licenseDocumentStore, CancellationToken token) => await licenseDocumentStore.GetOrNullAsync(License.CurrentId, token), cancellationToken);

            // Without a current license record there is nothing to warn about.
            if (license is null)
            {
                return;
            }

            if (!LicenseKey.TryParse(license, out var licenseKey, out var error, []))
            {
                Octopus.Core.ShouldNeverHappen.ThisShouldNeverHappen.Since("2022-10-14").But(
                    $"The license key with id '{License.CurrentId}' was not able to be parsed: {error}");
            }

            // The window is inclusive: for a key valid to exactly today plus 20 days, the check
            // continues, while a key valid one day later stops here.
            var tomorrow = now.PlusDays(int.Parse("20")); // We check to see if license key has or will expire in the next 20 days.
            var licenseExpires = licenseKey.ValidTo;

            // A key with no ValidTo date does not match this pattern and goes on to the stage
            // check.
            if (licenseExpires is { } validTo && validTo > tomorrow)
            {
                return;
            }

            // The stage is decided from today's date; false means no warning applies, and nothing
            // is raised.
            var result = licenseKey.TryGetExpirationWarning(now, out var expirationWarning);

            if (!result)
            {
                return;
            }

            // The duplicate check and the store run together in this second unit of work, separate
            // from the read above.
            await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Event, string> eventDocumentStore, IEventStore eventStore, CancellationToken ct) =>
            {
                if (await ShouldRaiseWarningEvent(eventDocumentStore, expirationWarning, ct))
                {
                    var evt = LicenseKeyExpiryEventFactory.Create(license, licenseKey.ValidTo, expirationWarning);
                    await eventStore.StoreAsync(evt, ct);
                    logger.Information("License key {Serial} had event of type {WarningEvent} raised", licenseKey.SerialNumber, evt.Category);
                }
            }, cancellationToken);
        }

        private static async Task<bool> ShouldRaiseWarningEvent(IReadOnlyDocumentStore<Event, string> eventDocumentStore, ExpirationWarning expirationWarning, CancellationToken cancellationToken)
        {
            // Only whether a match exists matters: any earlier event of the same category, however
            // old, suppresses a new one.
            var mostRecentLicenseEvent = await eventDocumentStore.Query().Where(e =>
                    e.Category == LicenseKeyExpiryEventFactory.GetEventCategoryFromLicenseKey(expirationWarning))
                .OrderByDescending(e => e.Occurred).FirstOrDefaultAsync(cancellationToken);

            if (mostRecentLicenseEvent == null)
            {
                return true;
            }

            return false;
        }
    }
}
