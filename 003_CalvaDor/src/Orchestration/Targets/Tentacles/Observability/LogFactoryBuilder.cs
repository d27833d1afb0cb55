/*
 * Builds the Halibut log factory so that every log it creates writes to one shared
 * initial-communication-failure writer, alongside an in-memory connection log, and the result is
 * wrapped in a caching factory.
 */
using Halibut.Diagnostics;
using Halibut.Diagnostics.LogCreators;
using NodaTime;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public class LogFactoryBuilder
{
    /// <summary>
    /// HalibutLog logger, don't use this for any other use.
    /// </summary>
    private readonly ILogger logger;
    private readonly IClock clock;

    public LogFactoryBuilder(ILogger logger, IClock clock)
    {
        this.clock = clock;
        this.logger = logger;
    }

    public ILogFactory Build()
    {
        var tentacleFacadeObserver = new HalibutInitialCommunicationFailureLogWriter(logger, clock);
        var logWriters = new ILog[] { tentacleFacadeObserver };

        // Ignores its argument and returns the same array, so all created logs share one writer
        // and its sampling state; each Build call creates a fresh writer.
        ILog[] CreateLogWriter(string _) => logWriters;

        var logFactoryBase = new AggregateLogWriterLogCreator(new InMemoryConnectionLogCreator(), CreateLogWriter);

        return logFactoryBase.ToCachingLogFactory();
    }
}
