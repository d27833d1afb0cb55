/*
 * Tells a package cacher whether a cached copy may be reused.
 */
namespace Octopus.Core.Packages;

public enum PackageCachePolicy
{
    UseCache,
    BypassCache
}
