namespace CalvaDor.MessageContracts;

/// <summary>
/// Length limits for package data; a version is stored in up to 255 characters, as the active
/// compliance policy version's column is.
/// </summary>
public static class PackageLimits
{
    public const int VersionLength = 255;
}
