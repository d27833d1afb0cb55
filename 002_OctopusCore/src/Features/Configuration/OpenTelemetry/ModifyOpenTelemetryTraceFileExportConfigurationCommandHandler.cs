/*
 * Validates new trace file export settings, saves them, then applies them. Enabling is rejected on
 * a Cloud license, and so are storage below 250 MB and negative retention. One unit of work loads
 * the stored configuration, changes its values, saves it and rotates its cache key. After that
 * work completes, the applier is asked to apply the latest configuration, and the response echoes
 * the command's values.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.OpenTelemetry
{
    public class ModifyOpenTelemetryTraceFileExportConfigurationCommandHandler : IHandleCommand<
        ModifyOpenTelemetryTraceFileExportConfigurationCommand,
        ModifyOpenTelemetryTraceFileExportConfigurationResponse>
    {
        private OpenTelemetryTraceFileExportConfigurationApplier configurationApplier;
        private ILicenseChecker licenseChecker;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ModifyOpenTelemetryTraceFileExportConfigurationCommandHandler(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            OpenTelemetryTraceFileExportConfigurationApplier openTelemetryTraceFileExportConfigurationApplier,
            ILicenseChecker licenseChecker)
        {
            configurationApplier = openTelemetryTraceFileExportConfigurationApplier;
            this.licenseChecker = licenseChecker;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<ModifyOpenTelemetryTraceFileExportConfigurationResponse> Handle(
            ModifyOpenTelemetryTraceFileExportConfigurationCommand command,
            CancellationToken cancellationToken)
        {
            // Only enabling is blocked on Cloud; a command that disables passes this check.
            if (command.Enabled && licenseChecker.IsCurrentOctopusCloudLicense())
            {
                throw new DomainException("Trace file export is not available for Octopus Cloud instances.");
            }

            // Checked even when disabling: 250 passes, 249 is rejected.
            if (command.MaxStorageSizeMegabytes < 250)
            {
                throw new DomainException("Max storage size must be at least 250 MB.");
            }

            // Zero passes; only values below zero are rejected.
            if (command.RetentionDays < 0)
            {
                throw new DomainException("Retention days must be a positive number");
            }

            await unitOfWorkExecutor.Execute<ICacheKeyRotator, IOpenTelemetryTraceFileExportConfigurationStore>(
                async (cacheKeyRotator,
                    openTelemetryTraceFileExportConfigurationStore,
                    ct) =>
                {
                    var configuration = await openTelemetryTraceFileExportConfigurationStore
                        .GetConfiguration(ct);

                    configuration.ChangeValues(
                        command.Enabled,
                        command.MaxStorageSizeMegabytes,
                        command.RetentionDays);

                    await openTelemetryTraceFileExportConfigurationStore.ChangeConfiguration(
                        configuration,
                        ct);

                    // Rotation happens after the save, so anything keyed on the new cache key sees
                    // the changed values.
                    await cacheKeyRotator.Rotate(
                        OpenTelemetryTraceFileExportConfiguration.CacheKeyId,
                        ct);
                },
                cancellationToken);

            // Runs after the unit of work has finished, so the applier works from the values just
            // saved.
            await configurationApplier.TryApplyLatestConfig(cancellationToken);

            // Built from the command, not re-read from the store.
            return new ModifyOpenTelemetryTraceFileExportConfigurationResponse(
                command.Enabled,
                command.MaxStorageSizeMegabytes,
                command.RetentionDays);
        }
    }
}
