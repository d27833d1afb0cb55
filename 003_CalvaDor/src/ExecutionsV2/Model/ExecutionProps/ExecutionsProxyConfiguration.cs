/*
 * Implements IProxyConfiguration as an immutable value set once through the constructor: a flag
 * for using the default proxy, plus a custom host, port, username and password.
 */
using Octopus.Shared.Configuration;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class ExecutionsProxyConfiguration : IProxyConfiguration
{
    public ExecutionsProxyConfiguration(
        bool useDefaultProxy,
        string customProxyUsername,
        string customProxyPassword,
        string customProxyHost,
        int customProxyPort
    )
    {
        // No value is checked, so an empty host or a zero or negative port is stored unchanged.
        UseDefaultProxy = useDefaultProxy;
        CustomProxyUsername = customProxyUsername;
        CustomProxyPassword = customProxyPassword;
        CustomProxyHost = customProxyHost;
        CustomProxyPort = customProxyPort;
    }

    public bool UseDefaultProxy { get; }
    public string CustomProxyUsername { get; }
    public string CustomProxyPassword { get; }
    public string CustomProxyHost { get; }
    public int CustomProxyPort { get; }
}
