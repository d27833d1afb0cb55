/*
 * Supplies the git cache location under the home directory and the cache-full threshold in bytes.
 * The threshold comes from an environment variable, falling back to a stored setting and then to
 * 20480 MB.
 */
using Octopus.Configuration;
using Octopus.Shared.Configuration;

namespace Octopus.Core.Configuration;

public class GitCacheConfiguration : IGitCacheConfiguration
{
    public const string GitCacheFullThresholdMbSettingName = "Octopus.Storage.GitCacheFullThresholdMb";
    public const string GitCacheFullThresholdMbEnvVarName = "OCTOPUS__Git__CacheFullThresholdMb";

    private const int DefaultCacheSizeMb = 20480;
    private readonly IKeyValueStore settings;
    private readonly IHomeConfiguration home;

    public GitCacheConfiguration(IKeyValueStore settings, IHomeConfiguration home)
    {
        this.settings = settings;
        this.home = home;
        // Computed once in the constructor, so changes to the setting or variable made later are
        // not seen by this instance.
        GitRepositoryCacheFullThresholdBytes = LoadCacheThresholdValue();
    }

    public string GitCacheDirectory => Path.Combine(home.HomeDirectory!, "Git");

    public ulong GitRepositoryCacheFullThresholdBytes { get; private set; }

    private ulong LoadCacheThresholdValue()
    {
        var cacheSizeEnvironmentValue = Core.Properties.EnvironmentVariables.TryGet<int>(GitCacheFullThresholdMbEnvVarName);
        // The environment variable takes precedence, and the key-value setting is consulted only
        // when it is absent.
        var cacheSizeMb = cacheSizeEnvironmentValue ?? settings.Get(GitCacheFullThresholdMbSettingName, DefaultCacheSizeMb);

        // Casting to ulong before multiplying avoids int overflow. The 20480 MB default becomes
        // 21,474,836,480 bytes, which is beyond the int range.
        return (ulong)cacheSizeMb * 1024 * 1024;
    }
}
