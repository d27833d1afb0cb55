/*
 * Whether package acquisition skips the package cache or attempts to retrieve the package from it.
 */
namespace CalvaDor.Orchestration.Targets.Common;

public enum PackageCacheOptions
{
    SkipPackageCache,
    AttemptToRetrievePackageFromCache
}
