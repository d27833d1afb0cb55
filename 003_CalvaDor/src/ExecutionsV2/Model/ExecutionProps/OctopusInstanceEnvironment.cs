/*
 * Pairs a NodaTime clock with a Serilog logger for execution code.
 */
using NodaTime;
using Serilog;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class OctopusInstanceEnvironment(IClock clock, ILogger logger)
{
    public IClock Clock { get; } = clock;
    public ILogger Logger { get; private set; } = logger;
}
