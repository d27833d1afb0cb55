/*
 * Reads the license stored under License.CurrentId and asks each injected usage calculator for its
 * warning level. It then stores one event for each calculator whose level is not UnderLimit. The
 * license read and each event write run as separate unit-of-work executions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using Octopus.Core.ShouldNeverHappen;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.LimitWarning
{
    public class LicenseUsageLimitEventRaiser
    {
        readonly IEnumerable<ILicenseUsageWarningCalculator> usageWarningCalculators;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ILogger logger;
        readonly ILicenseFeatureParser[] licenseFeatureParsers;

        public LicenseUsageLimitEventRaiser(IEnumerable<ILicenseUsageWarningCalculator> usageWarningCalculators,
            IUnitOfWorkExecutor unitOfWorkExecutor, ILogger logger, ILicenseFeatureParser[] licenseFeatureParsers)
        {
            this.licenseFeatureParsers = licenseFeatureParsers;
            this.usageWarningCalculators = usageWarningCalculators;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.logger = logger;
        }

        public async Task RaiseLimitEvents(CancellationToken cancellationToken)
        {
            var license = await unitOfWorkExecutor.Execute<IDocumentStore<License, string>, License>(
                async (licenseDocumentStore, token) => await licenseDocumentStore.GetOrNullAsync(License.CurrentId, token),
                cancellationToken, nameof(RaiseLimitEvents));

            // With no license record the method returns without asking any calculator or raising
            // any event.
            if (license == null)
                return;

            if (!LicenseKey.TryParse(license, out var licenseKey, out var parserError, licenseFeatureParsers))
                // This should never happen
                ThisShouldNeverHappen.Since("2022-10-14")
                    .But($"The license key with id '{License.CurrentId}' was not able to be parsed: {parserError}");

            // Calculators run in the order the enumerable yields them. An exception from one ends
            // the loop, so later calculators are not checked in that run.
            foreach (var calculator in usageWarningCalculators)
            {
                var limitWarning = calculator.GetLimitWarning(licenseKey);
                // UnderLimit must be skipped here because LicenseUsageLimitEventFactory throws
                // InvalidOperationException for it.
                if (limitWarning == LimitWarningStatus.UnderLimit)
                    continue;

                await unitOfWorkExecutor.Execute<IEventStore>(async (eventStore, ct) =>
                {
                    // Builds the event from the calculator's status and Name. The log line records
                    // the key's serial number with the event's category.
                    var evt = LicenseUsageLimitEventFactory.Create(limitWarning, calculator.Name);
                    await eventStore.StoreAsync(evt, ct);
                    logger.Information("License key {Serial} had event of type {WarningEvent} raised", licenseKey.SerialNumber, evt.Category);
                }, cancellationToken, nameof(RaiseLimitEvents));
            }
        }
    }
}
