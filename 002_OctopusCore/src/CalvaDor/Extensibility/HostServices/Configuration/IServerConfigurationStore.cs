namespace CalvaDor.Extensibility.HostServices.Configuration;

/// <summary>
/// Reads the server-wide settings document.
/// </summary>
public interface IServerConfigurationStore
{
    /// <summary>
    /// The address under which the server is reached from outside, as configured; null or empty
    /// when none is set.
    /// </summary>
    string? GetServerUri();
}
