/*
 * Finds the migrator executable on disk by trying candidate paths relative to the running assembly
 * and returning the first one that exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Migrations.Util;

public static class CommandLine
{
    /// <summary>
    /// Names the build output folder searched in both of the relative candidates.
    /// </summary>
    const string PlatformPath = "net10.0";

    /// <summary>
    /// Resolves the path to the migrator executable, searching relative to the executing assembly:
    /// first two levels up, then three levels up in the migrator CLI build output,
    /// and finally alongside the executing assembly.
    /// </summary>
    public static string PathToOctopusMigratorExe()
    {
        return GetPathToExecutable("Octopus Migrator",
            Path.Combine("..", "..", "Octopus.Migrator.Cli", "bin", PlatformPath, "Octopus.Migrator"),
            Path.Combine("..", "..", "..", "Octopus.Migrator.Cli", "bin", PlatformPath, "Octopus.Migrator"),
            "Octopus.Migrator"
        );
    }

    static string GetPathToExecutable(string executableDescription, params string[] searchPaths)
    {
        var extension = OperatingSystem.IsWindows() ? ".exe" : string.Empty;

        // Every candidate is tried first with the platform extension and then without it; on
        // non-Windows the extension is empty, so each path appears twice.
        var paths = searchPaths.Select(p => p + extension)
            .Concat(searchPaths)
            .Select(ResolveAssemblyPath)
            .ToArray();

        var path = paths.FirstOrDefault(File.Exists);

        // The message lists every resolved path that was tried, in the order they were tried.
        if (path == null)
        {
            throw new FileNotFoundException(
                $"The {executableDescription} executable was not found at any of the following paths: {Environment.NewLine}{string.Join(Environment.NewLine, paths)}");
        }

        return path;
    }

    static string ResolveAssemblyPath(string pathToFile)
    {
        // Candidates are combined with the executing assembly's directory and normalised, so
        // "../.." segments collapse into an absolute path.
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().FullLocalPath())!, pathToFile));
    }
}
