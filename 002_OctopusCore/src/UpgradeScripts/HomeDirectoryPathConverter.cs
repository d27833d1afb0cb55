/*
 * Converts package paths between absolute form and form relative to the configured home directory;
 * both methods throw InvalidOperationException when no home directory is set.
 */
using System;
using System.IO;
using Octopus.Shared.Configuration;

namespace Octopus.Core.UpgradeScripts;

internal class HomeDirectoryPathConverter
{
    private readonly IHomeConfiguration homeConfiguration;

    public HomeDirectoryPathConverter(IHomeConfiguration homeConfiguration)
    {
        this.homeConfiguration = homeConfiguration;
    }

    public string MakeRelativeToHome(string path)
    {
        // A separator is appended so that under home C:\Octopus, C:\Octopus\Packages strips to
        // "Packages", while a sibling such as C:\OctopusData is left untouched.
        var homeAndSlash = (homeConfiguration.HomeDirectory ?? throw new InvalidOperationException("IHomeConfiguration.HomeDirectory must be set")).EndsWith(Path.DirectorySeparatorChar.ToString())
            ? homeConfiguration.HomeDirectory
            : homeConfiguration.HomeDirectory + Path.DirectorySeparatorChar;

        return !path.StartsWith(homeAndSlash, StringComparison.OrdinalIgnoreCase)
            ? path
            : path[homeAndSlash.Length..];
    }

    public string MakeAbsolute(string path)
    {
        var homeDirectory = homeConfiguration.HomeDirectory ?? throw new InvalidOperationException("IHomeConfiguration.HomeDirectory must be set");
        // Absoluteness is judged by text alone: on Windows a leading double backslash or a drive
        // colon-backslash counts, and elsewhere a leading "/" or "~/".
        var isAbsolute = OperatingSystem.IsWindows()
            ? path.StartsWith("\\\\") || path.Contains(":\\")
            : path.StartsWith("~/") || path.StartsWith("/");
        return isAbsolute
            ? path
            : Path.Combine(homeDirectory, path);
    }
}
