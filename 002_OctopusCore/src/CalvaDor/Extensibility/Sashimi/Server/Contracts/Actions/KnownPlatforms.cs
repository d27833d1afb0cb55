namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions;

/// <summary>
/// The platforms the deployment tool and its tools are built for; a platform package's id ends in
/// one of them (e.g. "Calamari.linux-x64").
/// </summary>
public static class KnownPlatforms
{
    public static readonly string[] All = ["netfx", "win-x64", "linux-x64", "osx-x64", "linux-arm", "linux-arm64"];
}
