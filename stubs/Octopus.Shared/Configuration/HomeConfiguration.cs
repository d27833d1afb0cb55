// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Configuration;
using Octopus.Shared.Configuration.Instances;

namespace Octopus.Shared.Configuration;

/// <summary>The instance's home folder (work files, logs, caches) and the folders under it.</summary>
public interface IHomeConfiguration
{
    string? HomeDirectory { get; }

    /// <summary>A folder of the home folder kept for one program, so programs that share a home do not mix their files.</summary>
    string? ApplicationSpecificHomeDirectory { get; }

    string? CacheDirectory { get; }
}

public interface IWritableHomeConfiguration : IHomeConfiguration
{
    bool SetHomeDirectory(string? homeDirectory);
    bool SetCacheDirectory(string? cacheDirectory);
}

public class HomeConfiguration : IHomeConfiguration
{
    protected const string HomeDirectorySettingName = "Octopus.Home";
    protected const string CacheDirectorySettingName = "Octopus.Home.CacheDirectory";

    readonly ApplicationName application;
    readonly IKeyValueStore settings;
    readonly IApplicationInstanceSelector instanceSelector;

    public HomeConfiguration(ApplicationName application, IKeyValueStore settings, IApplicationInstanceSelector instanceSelector)
    {
        this.application = application;
        this.settings = settings;
        this.instanceSelector = instanceSelector;
    }

    /// <summary>The folder set for the instance; when none is set, the folder of the instance's settings file.</summary>
    public string? HomeDirectory
    {
        get
        {
            var value = settings.Get(HomeDirectorySettingName);
            if (!string.IsNullOrWhiteSpace(value))
                return EnsureRooted(value);
            var configurationPath = instanceSelector.CanLoadCurrentInstance() ? instanceSelector.Current.ConfigurationPath : null;
            return configurationPath == null ? null : Path.GetDirectoryName(configurationPath);
        }
    }

    public string? ApplicationSpecificHomeDirectory
        => HomeDirectory == null ? null : Path.Combine(HomeDirectory, application.ToString());

    /// <summary>The cache folder set for the instance, else the Cache folder under the home folder.</summary>
    public string? CacheDirectory
    {
        get
        {
            var value = settings.Get(CacheDirectorySettingName);
            if (!string.IsNullOrWhiteSpace(value))
                return EnsureRooted(value);
            return HomeDirectory == null ? null : Path.Combine(HomeDirectory, "Cache");
        }
    }

    /// <summary>A relative path in the settings is taken from the folder of the running program.</summary>
    static string EnsureRooted(string path)
        => Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));
}

public class WritableHomeConfiguration : HomeConfiguration, IWritableHomeConfiguration
{
    readonly IWritableKeyValueStore settings;

    public WritableHomeConfiguration(ApplicationName application, IWritableKeyValueStore settings, IApplicationInstanceSelector instanceSelector)
        : base(application, settings, instanceSelector)
    {
        this.settings = settings;
    }

    public bool SetHomeDirectory(string? homeDirectory) => settings.Set(HomeDirectorySettingName, homeDirectory);

    public bool SetCacheDirectory(string? cacheDirectory) => settings.Set(CacheDirectorySettingName, cacheDirectory);
}

public interface ILoggingConfiguration
{
    string LogsDirectory { get; }
}

/// <summary>The logs are written to the Logs folder of the home folder.</summary>
public class LoggingConfiguration : ILoggingConfiguration
{
    readonly IHomeConfiguration home;

    public LoggingConfiguration(IHomeConfiguration home)
    {
        this.home = home;
    }

    public string LogsDirectory
        => Path.Combine(home.HomeDirectory ?? throw new ControlledFailureException("The home directory of this instance is not configured, so there is nowhere to write logs."), "Logs");
}
