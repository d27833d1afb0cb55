/*
 * Seeds the telemetry configuration stored under id "telemetry" if it is absent. The injected
 * IClock supplies the creation-time value. The load, insert and commit all run in one
 * read-committed transaction.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class TelemetryConfigurationInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;
    /// <summary>
    /// The stamped time comes from this injected IClock rather than being read from the system
    /// directly.
    /// </summary>
    readonly IClock clock;

    public TelemetryConfigurationInitializer(ILogger logger, IClock clock)
    {
        this.logger = logger;
        this.clock = clock;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction =
            await store.BeginTransactionAsync(nameof(TelemetryConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // On later startups the record already exists, so ShowAsNewUntil keeps its first stored
        // value.
        var result = await transaction.LoadAsync<TelemetryConfiguration>("telemetry", cancellationToken);
        if (result is not null)
        {
            return;
        }

        logger.Information("Creating telemetry configuration");

        // ShowAsNewUntil is set to the local time at creation; for example, a first start at 10:00
        // stores 10:00.
        result = new TelemetryConfiguration
        {
            ShowAsNewUntil = this.clock.GetLocalTime()
        };

        await transaction.InsertAsync(result, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
