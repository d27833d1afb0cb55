namespace Octopus.Core.Resources;

/// <summary>
/// AlwaysShow comes first, so it is the default value 0 of a new setting.
/// </summary>
public enum UpgradeNotificationMode
{
    /// <summary>
    /// Always show all upgrade notifications
    /// </summary>
    AlwaysShow,
    /// <summary>
    /// Only show patch version upgrade notifications
    /// </summary>
    ShowOnlyMajorMinor,
    /// <summary>
    /// Never show upgrade notifications
    /// </summary>
    NeverShow
}
