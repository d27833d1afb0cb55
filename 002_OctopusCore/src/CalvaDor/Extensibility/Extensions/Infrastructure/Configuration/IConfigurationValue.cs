namespace CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

/// <summary>
/// One named setting of a configuration set, as listed by the server's settings overview and the
/// show-configuration command.
/// </summary>
public interface IConfigurationValue
{
    string Key { get; }

    object? Value { get; }

    string? Description { get; }

    /// <summary>
    /// Whether the setting is listed in the portal's configuration summary.
    /// </summary>
    bool ShowInPortalSummary { get; }

    /// <summary>
    /// Whether a change takes effect only after the server restarts.
    /// </summary>
    bool RequiresRestart { get; }

    /// <summary>
    /// Whether the value is a secret, which the summary masks.
    /// </summary>
    bool IsSensitive { get; }
}
