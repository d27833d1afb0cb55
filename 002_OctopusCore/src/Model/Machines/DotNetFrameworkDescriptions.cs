/*
 * Holds the description strings for .NET runtime families and prefix checks that sort a
 * description into a family by how it starts.
 */
namespace Octopus.Core.Model.Machines;

public static class DotNetFrameworkDescriptions
{
    public const string Unknown = "Unknown";
    public const string NetFramework = ".NET Framework";
    public const string NetCore = ".NET Core";
    public const string NetNative = ".NET Native";
    public const string Net = ".NET";

    public static bool IsNetCore(string description) => description.StartsWith(NetCore);
    public static bool IsNetFramework(string description) => description.StartsWith(NetFramework);
    public static bool IsNetNative(string description) => description.StartsWith(NetNative);
    /// <summary>
    /// '.NET Core', '.NET Framework' and '.NET Native' all begin with '.NET', so those three are
    /// excluded first. For example, '.NET 8.0.1' returns true and '.NET Core 3.1' returns false.
    /// </summary>
    public static bool IsNet5OrLater(string description) => !IsNetCore(description) && !IsNetFramework(description) && !IsNetNative(description) && description.StartsWith(Net);
}
