/*
 * Turns file export of traces on and off at runtime behind a feature toggle. TryCreate builds the
 * file-export tracer provider up front and holds it in an Unknown state until configuration
 * arrives. UpdateConfiguration stores the new values in the shared state provider, then moves the
 * private State to Enabled or Disabled. Enabling starts the retention service; disabling stops it
 * and disposes the tracer provider, and a later enable builds a fresh provider. Every transition,
 * including DisposeAsync, runs under one single-slot semaphore so awaits inside a transition never
 * interleave with another.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Shared.Time;
using Serilog;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class OpenTelemetryTraceFileExportPipeline : IOpenTelemetryTraceFileExportPipeline, IAsyncDisposable
{
    /// <summary>
    /// Shared with the tracer provider and the retention service; its State holds the current
    /// config values.
    /// </summary>
    readonly OpenTelemetryTraceFileExportStateProvider stateProvider;
    readonly TraceFileRetentionService retentionService;
    /// <summary>
    /// Lifecycle of the tracer provider: Unknown and Enabled carry a live provider, Disabled
    /// carries none. It is changed only while stateMutex is held.
    /// </summary>
    State state;
    /// <summary>
    /// Serialises UpdateConfiguration and DisposeAsync so two transitions cannot both pass the same
    /// switch on state.
    /// </summary>
    readonly SemaphoreSlim stateMutex = new(1, 1);

    OpenTelemetryTraceFileExportPipeline(
        OpenTelemetryTraceFileExportStateProvider stateProvider,
        State state,
        TraceFileRetentionService retentionService)
    {
        this.stateProvider = stateProvider;
        this.state = state;
        this.retentionService = retentionService;
    }

    /// <summary>
    /// Returns null when the toggle is off or the tracer provider cannot be created, so callers
    /// must handle a missing pipeline.
    /// </summary>
    public static OpenTelemetryTraceFileExportPipeline? TryCreate(OpenTelemetryTraceFileExportFeatureToggle openTelemetryTraceFileExportFeatureToggle)
    {
        if (!openTelemetryTraceFileExportFeatureToggle.IsEnabled)
        {
            return null;
        }

        var stateProvider = new OpenTelemetryTraceFileExportStateProvider();
        var tracerProviderWrapper = OpenTelemetryPipeline.CreateFileExportTracerProvider(stateProvider);
        if (tracerProviderWrapper == null)
        {
            return null;
        }
        var retentionService = new TraceFileRetentionService(new Sleep(), Log.Logger);
        // Starts in Unknown rather than Enabled: the provider exists, but the retention service
        // has not been started, and the first UpdateConfiguration decides which way to go.
        return new(stateProvider, new State.Unknown(tracerProviderWrapper), retentionService);
    }

    public string? LastKnownConfigurationCacheKey { get; set; }

    public async Task<IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome> UpdateConfiguration(bool enabled, int maxStorageSizeMegabytes, int retentionDays, string outputDirectoryPath, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without releasing a semaphore
        // it never took.
        await stateMutex.WaitAsync(cancellationToken);
        try
        {
            var configValues = new OpenTelemetryTraceFileExportConfigValues(maxStorageSizeMegabytes, retentionDays, outputDirectoryPath);
            // The state provider is updated before the transition, so it already holds the new
            // values when passed to a new tracer provider or to retentionService.Start.
            stateProvider.State = enabled
                ? new OpenTelemetryTraceFileExportState.Enabled(configValues)
                : new OpenTelemetryTraceFileExportState.Disabled(configValues);
            if (enabled)
            {
                var updated = await TryEnable(cancellationToken);
                // Enabled or Disabled only when the state actually changed; otherwise Updated,
                // though the config values were still replaced. For example, two calls with
                // enabled=true return Enabled, then Updated.
                return updated
                    ? IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Enabled
                    : IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Updated;
            }
            else
            {
                var updated = await TryDisable(cancellationToken);
                return updated
                    ? IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Disabled
                    : IOpenTelemetryTraceFileExportPipeline.UpdateConfigurationOutcome.Updated;
            }
        }
        finally
        {
            stateMutex.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await stateMutex.WaitAsync(CancellationToken.None);
        try
        {
            // Publishes Disabled with no config, then tears down whatever is running; a false
            // result from TryDisable (already disabled) is ignored.
            stateProvider.State = new OpenTelemetryTraceFileExportState.Disabled(null);
            await TryDisable(CancellationToken.None);
            await retentionService.DisposeAsync();
        }
        finally
        {
            stateMutex.Release();
        }
    }

    /// <summary>
    /// Returns true only on a real transition. From Unknown it reuses the provider built in
    /// TryCreate; from Disabled that provider was already disposed, so a new one is created.
    /// </summary>
    async Task<bool> TryEnable(CancellationToken cancellationToken)
    {
        switch (state)
        {
            case State.Enabled:
                return false;
            case State.Unknown unknown:
                state = new State.Enabled(unknown.TracerProvider);
                await retentionService.Start(stateProvider, cancellationToken);
                return true;
            case State.Disabled:
            {
                var tracerProviderWrapper = OpenTelemetryPipeline.CreateFileExportTracerProvider(stateProvider);
                // Unlike TryCreate, a failed creation here throws out of UpdateConfiguration,
                // leaving state as Disabled while the state provider already says Enabled.
                if (tracerProviderWrapper == null)
                    throw new Exception("Failed to start file export tracer provider");
                state = new State.Enabled(tracerProviderWrapper);
                await retentionService.Start(stateProvider, cancellationToken);
                return true;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(state));
        }
    }

    /// <summary>
    /// Returns true only on a real transition. From Unknown the retention service was never
    /// started, so only the provider is disposed; from Enabled retention is stopped first.
    /// </summary>
    async Task<bool> TryDisable(CancellationToken cancellationToken)
    {
        switch (state)
        {
            case State.Disabled:
                return false;
            case State.Unknown unknown:
                unknown.TracerProvider.Dispose();
                state = new State.Disabled();
                return true;
            case State.Enabled enabled:
                await retentionService.Stop(cancellationToken);
                enabled.TracerProvider.Dispose();
                state = new State.Disabled();
                return true;
            default:
                throw new ArgumentOutOfRangeException(nameof(state));
        }
    }

    abstract record State
    {
        public record Unknown(OpenTelemetryPipeline.TracerProviderWrapper TracerProvider) : State();
        public record Enabled(OpenTelemetryPipeline.TracerProviderWrapper TracerProvider) : State();
        public record Disabled : State;
    }

    /// <summary>
    /// Mutable holder read by the exporter side; it reports Unknown until the first
    /// UpdateConfiguration.
    /// </summary>
    class OpenTelemetryTraceFileExportStateProvider : IOpenTelemetryTraceFileExportStateProvider
    {
        public OpenTelemetryTraceFileExportState State { get; set; } = new OpenTelemetryTraceFileExportState.Unknown();
    }
}
