/*
 * Supplies the duration threshold for logging timed tentacle RPC operations, read in milliseconds
 * from an environment variable; for example, 5000 gives five seconds. When the variable is unset
 * it defaults to one day.
 */
using System;
using Octopus.Core.Properties;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public class LogTentacleRpcTimedOperationsDurationFeature
{
    /// <summary>
    /// Lazy and static, so the variable is read once per process and later changes to it have no
    /// effect.
    /// </summary>
    private static readonly Lazy<TimeSpan> LogAfterDuration = new(GetTimeSpan);

    public TimeSpan Duration() => LogAfterDuration.Value;

    //to change this value, set the env variable OCTOPUS__Feature__LogTentacleRpcTimedOperationsWhenLongerThan_ms
    static TimeSpan GetTimeSpan()
    {
        var value = EnvironmentVariables.TryGet<long>("OCTOPUS__Feature__LogTentacleRpcTimedOperationsWhenLongerThan_ms");

        return value.HasValue
            ? TimeSpan.FromMilliseconds(value.Value)
            : TimeSpan.FromDays(1);
    }
}
