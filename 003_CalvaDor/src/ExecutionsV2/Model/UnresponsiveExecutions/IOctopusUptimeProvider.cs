using NodaTime;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

/// <summary>
///     Used to obtain the uptime of this instance of Octopus.
/// </summary>
public interface IOctopusUptimeProvider
{
    /// <summary>
    /// How long this server instance has been running; useful for telling a slow execution from one
    /// whose server restarted.
    /// </summary>
    Duration GetOctopusUptime();
}
