// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Configuration;

namespace Octopus.Shared.Configuration;

/// <summary>A configuration that keeps its changes only once saved.</summary>
public interface IModifiableConfiguration
{
    bool Save();
}

/// <summary>The web proxy the server uses for outgoing requests.</summary>
public interface IProxyConfiguration
{
    /// <summary>True: use the system's proxy (with the custom credentials when a user name is given); false: a custom proxy, or none when no host is given.</summary>
    bool UseDefaultProxy { get; }
    string CustomProxyUsername { get; }
    string CustomProxyPassword { get; }
    string CustomProxyHost { get; }
    int CustomProxyPort { get; }
}

public interface IWritableProxyConfiguration : IProxyConfiguration, IModifiableConfiguration
{
    new bool UseDefaultProxy { get; set; }
    new string CustomProxyUsername { get; set; }
    new string CustomProxyPassword { get; set; }
    new string CustomProxyHost { get; set; }
    new int CustomProxyPort { get; set; }
}

public static class ProxyConfigurationExtensions
{
    public static bool UsingCustomProxy(this IProxyConfiguration configuration)
        => !configuration.UseDefaultProxy && !string.IsNullOrWhiteSpace(configuration.CustomProxyHost);

    public static bool ProxyDisabled(this IProxyConfiguration configuration)
        => !configuration.UseDefaultProxy && string.IsNullOrWhiteSpace(configuration.CustomProxyHost);

    public static bool ProxyEnabled(this IProxyConfiguration configuration) => !configuration.ProxyDisabled();

    public static bool UsingDefaultCredentials(this IProxyConfiguration configuration)
        => string.IsNullOrWhiteSpace(configuration.CustomProxyUsername);
}

/// <summary>The proxy settings as the instance's settings store holds them.</summary>
public class ProxyConfiguration : IProxyConfiguration
{
    protected const string UseDefaultProxySettingName = "Octopus.Proxy.UseDefaultProxy";
    protected const string CustomProxyUsernameSettingName = "Octopus.Proxy.ProxyUsername";
    protected const string CustomProxyPasswordSettingName = "Octopus.Proxy.ProxyPassword";
    protected const string CustomProxyHostSettingName = "Octopus.Proxy.ProxyHost";
    protected const string CustomProxyPortSettingName = "Octopus.Proxy.ProxyPort";

    readonly IKeyValueStore settings;

    public ProxyConfiguration(IKeyValueStore settings)
    {
        this.settings = settings;
    }

    public bool UseDefaultProxy => settings.Get(UseDefaultProxySettingName, true);
    public string CustomProxyUsername => settings.Get<string>(CustomProxyUsernameSettingName, string.Empty);
    public string CustomProxyPassword => settings.Get<string>(CustomProxyPasswordSettingName, string.Empty);
    public string CustomProxyHost => settings.Get<string>(CustomProxyHostSettingName, string.Empty);
    public int CustomProxyPort => settings.Get(CustomProxyPortSettingName, 80);
}

public class WritableProxyConfiguration : ProxyConfiguration, IWritableProxyConfiguration
{
    readonly IWritableKeyValueStore settings;

    public WritableProxyConfiguration(IWritableKeyValueStore settings) : base(settings)
    {
        this.settings = settings;
    }

    public new bool UseDefaultProxy
    {
        get => base.UseDefaultProxy;
        set => settings.Set(UseDefaultProxySettingName, value);
    }

    public new string CustomProxyUsername
    {
        get => base.CustomProxyUsername;
        set => settings.Set(CustomProxyUsernameSettingName, value);
    }

    public new string CustomProxyPassword
    {
        get => base.CustomProxyPassword;
        set => settings.Set(CustomProxyPasswordSettingName, value);
    }

    public new string CustomProxyHost
    {
        get => base.CustomProxyHost;
        set => settings.Set(CustomProxyHostSettingName, value);
    }

    public new int CustomProxyPort
    {
        get => base.CustomProxyPort;
        set => settings.Set(CustomProxyPortSettingName, value);
    }

    public bool Save() => settings.Save();
}
