/*
 * Creates the behavioural telemetry configuration document with a default endpoint when the store
 * has none. A cluster-wide mutex serialises this across nodes, so concurrent start-ups do not both
 * insert it.
 */
using System.Data;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Config;
using Octopus.Core.Initialization;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

public class BehaviouralTelemetryConfigurationInitializer : IInitializeRelationalStore
{
    readonly IThrottledClusterWideMutex clusterWideMutex;
    readonly ILogger logger;

    public BehaviouralTelemetryConfigurationInitializer(
        IThrottledClusterWideMutex clusterWideMutex,
        ILogger logger)
    {
        this.clusterWideMutex = clusterWideMutex;
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // Acquisition uses CancellationToken.None, so the wait for the lock is not cut short by
        // the caller's token; the lock is held until the method returns.
        using var _ = await clusterWideMutex.AcquireAsync(
            nameof(BehaviouralTelemetryConfigurationInitializer),
            "Wait to initialize behavioural telemetry configuration",
            CancellationToken.None);

        using var transaction = await store.BeginTransactionAsync(
            nameof(BehaviouralTelemetryConfigurationInitializer),
            cancellationToken,
            IsolationLevel.ReadCommitted
        );

        // This id matches the settings provider's Id, so both read the same document.
        var configuration = await transaction.LoadAsync<BehaviouralTelemetryConfiguration>("behavioural-telemetry", cancellationToken);

        // An existing document is left untouched, which makes repeated initialisation a no-op.
        if (configuration != null)
            return;

        logger.Information("Creating behavioural telemetry configuration");

        configuration = new BehaviouralTelemetryConfiguration
        {
            Endpoint = "https://telemetry.example/api/ProcessEvent"
        };

        await transaction.InsertAsync(configuration, cancellationToken);
        // The insert only becomes visible to others once this commit succeeds.
        await transaction.CommitAsync(cancellationToken);
    }
}
