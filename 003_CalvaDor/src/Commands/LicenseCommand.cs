/*
 * Sets or clears this instance's license from the command line. The constructor maps command-line
 * options onto private fields, and Start then does the work while holding a cluster-wide mutex. In
 * free mode Start removes the configured license. Otherwise it reads the key from Base64 text or
 * from a file, parses it, and normally checks it for compliance before storing it. A new key is
 * stored in this order: an audit event and a possible telemetry switch-on in one unit of work,
 * then the repository, then the task cap provider. A key identical to the current one is left
 * untouched.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    public class LicenseCommand : AbstractStandardCommand
    {
        /// <summary>
        /// These dependencies are Lazy, so they are only resolved when Start reads their Value.
        /// </summary>
        readonly Lazy<ILicenseChecker> licenseChecker;
        readonly Lazy<ITaskCapProvider> taskCapProducer;
        readonly ILicenseFeatureParser[] licenseFeatureParsers;
        readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
        readonly Lazy<ILicenseRepository> licenseRepository;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;
        /// <summary>
        /// These fields are filled in by the option callbacks registered in the constructor and
        /// read only in Start.
        /// </summary>
        string? licenseBase64;
        string? licenseFile;
        int wait;
        bool free;
        bool skipLicenseCheck;

        public LicenseCommand(
            ILogger logger,
            IApplicationInstanceSelector instanceSelector,
            Lazy<ILicenseRepository> licenseRepository,
            Lazy<ILicenseChecker> licenseChecker,
            Lazy<ITaskCapProvider> taskCapProducer,
            ILogFileOnlyLogger logFileOnlyLogger,
            ILicenseFeatureParser[] licenseFeatureParsers,
            ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex) : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.licenseRepository = licenseRepository;
            this.licenseChecker = licenseChecker;
            this.taskCapProducer = taskCapProducer;
            this.licenseFeatureParsers = licenseFeatureParsers;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
            this.clusterWideMutex = clusterWideMutex;

            // int.Parse throws on a non-numeric value, so a bad --wait value fails while the
            // options are being parsed.
            Options.Add("wait=", "Milliseconds to wait before running this command", v => wait = int.Parse(v), true);
            Options.Add("licenseBase64=", "Base64 encoded version of the license key XML", v => licenseBase64 = v, false, true);
            Options.Add("licenseFile=", "Path to the file containing the license key XML in plain text", v => licenseFile = v);
            // This is an alias that fills the same field as --licenseBase64, so any of the listed
            // spellings can supply the key.
            Options.Add("license|licence|licenseKeyBase64|licenceKeyBase64|licenceBase64", "Base64 encoded version of the license key XML", v => licenseBase64 = v, true, true);
            Options.Add("licenceFile=", "Path to the file containing the license key XML in plain text", v => licenseFile = v, true);
            Options.Add("free", "Obsolete - Set Octopus to use the initialisation license", v => free = true, true);
            Options.Add("skipLicenseCheck", "Skips the license check when setting the license", v => skipLicenseCheck = true);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // The base start runs before the mutex is taken and before any option is validated.
            await base.Start(commandRuntime, cancellationToken);

            // The mutex is held until the end of the command, so two such commands on the cluster
            // cannot interleave their checks and writes. Disposing it releases it even when a
            // ControlledFailureException is thrown.
            using (await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken))
            {
                if (licenseRepository.Value.IsReadyForLicensing() == false)
                {
                    throw new ControlledFailureException("This CalvaDor is not ready for licensing yet. Please finish setting up your CalvaDor and configure licensing afterwards.");
                }

                // The input rules apply only outside free mode; in free mode any license inputs
                // are ignored. Whitespace-only values count as not supplied, so exactly one of the
                // two sources must be given.
                if (!free)
                {
                    if (string.IsNullOrWhiteSpace(licenseBase64) && string.IsNullOrWhiteSpace(licenseFile))
                        throw new ControlledFailureException("--licenseBase64 or --licenseFile must be supplied");

                    if (!string.IsNullOrWhiteSpace(licenseBase64) && !string.IsNullOrWhiteSpace(licenseFile))
                        throw new ControlledFailureException("Only one of --licenseBase64 or --licenseFile should be supplied");

                    // The file is checked for existence before the optional delay, so a bad path
                    // fails at once.
                    if (!string.IsNullOrWhiteSpace(licenseFile))
                        AssertFileExists(licenseFile);
                }

                // Values of 20 or less, including the default 0, skip the delay. For example,
                // --wait=5000 pauses for five seconds. Cancelling during the pause throws.
                if (wait > 20)
                {
                    await Task.Delay(wait, cancellationToken);
                }

                // Free mode checks the compliance of LicenseKey.Empty, deletes the configured
                // license and returns early. It writes no audit event, makes no telemetry change
                // and sends no task cap update.
                if (free)
                {
                    Logger.Information("Running an obsolete command - Configuring Octopus with an initialisation license");
                    if (skipLicenseCheck)
                    {
                        Logger.Warning("Applying this license key without checking beforehand.");
                    }
                    else
                    {
                        var result = licenseChecker.Value.Check(LicenseKey.Empty);
                        if (!result.IsCompliant)
                        {
                            throw new ControlledFailureException("You cannot use the initialisation license. " +
                                                                 "Attempting to use the initialisation license would make this server non-compliant." +
                                                                 Environment.NewLine +
                                                                 result.GetMessages(LicenseMessageDisposition.Warning, LicenseMessageDisposition.Error).NewLineSeparate());
                        }
                    }

                    licenseRepository.Value.DeleteConfiguredLicense();
                    Logger.Information("Now using the initialisation license");
                    return;
                }

                Logger.Information("Trying to use your new license...");

                string licText;

                // The input checks above guarantee that exactly one source is set, so the else
                // branch always has a non-blank licenseFile. That is why the null-forgiving
                // operator is used there.
                if (!string.IsNullOrWhiteSpace(licenseBase64))
                {
                    // A Base64 decoding failure surfaces its reason text directly as the command's
                    // error.
                    if (!LicenseKey.TryDecodeBase64EncodedLicense(licenseBase64, out licText, out var failureReason))
                    {
                        throw new ControlledFailureException(failureReason);
                    }
                }
                else
                {
                    licText = await File.ReadAllTextAsync(licenseFile!, cancellationToken);
                }

                // On a parse failure the error message includes the parser's message and the full
                // license text that was read.
                if (!LicenseKey.TryParse(licText, out var candidateLicenseKey, out var stringValue, licenseFeatureParsers))
                {
                    throw new ControlledFailureException(stringValue + Environment.NewLine + licText);
                }

                // The order of these branches matters. The skip flag wins, then keys that report a
                // cloud license bypass the check, and only the remaining keys go through the
                // compliance checker.
                if (skipLicenseCheck)
                {
                    Logger.Warning("Applying this license key without checking beforehand.");
                }
                else if (candidateLicenseKey.IsOctopusCloud())
                {
                    Logger.Information("Applying this license key without checking beforehand: it's an Octopus Cloud license!");
                }
                else
                {
                    var result = licenseChecker.Value.Check(candidateLicenseKey);
                    if (!result.IsCompliant)
                    {
                        throw new ControlledFailureException("Whoa there! " +
                                                             "Applying this license key would make this server non-compliant. " +
                                                             "Here is a summary of the problems which would occur if you applied this license:" + Environment.NewLine +
                                                             $"{result.GetMessages(LicenseMessageDisposition.Warning, LicenseMessageDisposition.Error).NewLineSeparate()}" + Environment.NewLine +
                                                             "If you really want to apply this license key, run the same command again adding the --skipLicenseCheck flag.");
                    }
                }

                // If no current key can be read, the candidate is treated as new. Raw texts that
                // differ only in letter case count as the same license, so nothing is written.
                if (licenseRepository.Value.TryGetCurrentLicenseKey(out var currentLicenseKey, out _) &&
                    string.Equals(currentLicenseKey.RawLicenseKeyText, candidateLicenseKey.RawLicenseKeyText, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Information("The new license supplied matches the existing license on this instance. Nothing to do.");
                }
                else
                {
                    // The event and the telemetry update run in one unit of work, which finishes
                    // before the repository is changed. If it throws, the new license is not set
                    // and the task cap is not updated.
                    await unitOfWorkExecutorProvider.GetExecutor()
                        .Execute<IEventStore, IDocumentStore<TelemetryConfiguration, string>>(
                            async (_, telemetryConfigurationDocumentStore, ct) =>
                            {
                                // Here the discard-named parameter is the event store, and it
                                // records a general event for the new license.
                                await _.StoreAsync(Event.Build(EventCategory.General).Append("Now using your new license. Happy deployments!")
                                                        .ForModel(new License(candidateLicenseKey)), ct);
                                await UpdateLicenseTelemetryEnforcement(telemetryConfigurationDocumentStore, candidateLicenseKey, ct);
                            }, cancellationToken);

                    // The task cap provider is told about the new key only after the repository
                    // holds it.
                    licenseRepository.Value.SetLicense(candidateLicenseKey);
                    taskCapProducer.Value.UpdateLicense(candidateLicenseKey);
                    Logger.Information("Now using your new license. Happy deployments!");
                }
            }
        }

        /// <summary>
        /// Telemetry is only ever switched on: a key that enforces telemetry sets Enabled to true.
        /// A non-enforcing key changes nothing, and the document is written only when Enabled was
        /// false.
        /// </summary>
        async Task UpdateLicenseTelemetryEnforcement(IDocumentStore<TelemetryConfiguration, string> telemetryConfigurationDocumentStore, LicenseKey licenseKey, CancellationToken cancellationToken)
        {
            //NOTE: We want to bump up to telemetry enforced. We should not just bump it down.
            //NOTE: This is because we previously want to just be able to turn on this non-enforced setting
            //NOTE: But also, Updating a license to non-enforced status will have no effect since telemetry has already been turned on as a result of first time setup/migration
            if (licenseKey.IsTelemetryEnforced)
            {
                // The telemetry settings live in a single document with the fixed id "telemetry".
                var telemetryConfiguration = await telemetryConfigurationDocumentStore.GetAsync("telemetry", cancellationToken);
                if (!telemetryConfiguration.Enabled)
                {
                    telemetryConfiguration.Enabled = true;
                    await telemetryConfigurationDocumentStore.Update(telemetryConfiguration, cancellationToken);
                }
            }
        }
    }
}
