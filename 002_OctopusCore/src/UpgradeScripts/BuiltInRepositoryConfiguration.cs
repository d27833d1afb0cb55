/*
 * Built-in package feed settings, serialized as the single configuration row's JSON.
 */
namespace Octopus.Core.UpgradeScripts;

class BuiltInRepositoryConfiguration
{
    public static string SingletonId => "builtinrepositoryconfigurations-single";

    public string Id => SingletonId;

    public string? PackagesDirectory
    {
        get;
        set;
    }
}
