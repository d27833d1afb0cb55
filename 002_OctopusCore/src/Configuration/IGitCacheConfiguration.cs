/*
 * Git cache directory and its full threshold, given in bytes as an unsigned long.
 */
namespace Octopus.Core.Configuration
{
    public interface IGitCacheConfiguration
    {
        ulong GitRepositoryCacheFullThresholdBytes { get; }
        string GitCacheDirectory { get; }
    }
}
