// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Shared.Startup;

/// <summary>
/// Deletes, when the program starts, files and folders that earlier versions left beside it. The
/// list is an embedded resource of the program (one path a line, relative to the program's folder,
/// '#' starting a comment); a program that embeds no such list has nothing to clean.
/// </summary>
public class FileSystemCleaner
{
    readonly IOctopusFileSystem fileSystem;
    readonly ILogger logger;

    public FileSystemCleaner(IOctopusFileSystem fileSystem, ILogger logger)
    {
        this.fileSystem = fileSystem;
        this.logger = logger;
    }

    public void Clean(string pathsToDeleteResourceName)
    {
        var paths = ReadPaths(pathsToDeleteResourceName);
        if (paths == null)
        {
            logger.Verbose("No list of paths to delete on startup ({ResourceName}) is embedded in this program", pathsToDeleteResourceName);
            return;
        }

        var baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        foreach (var relativePath in paths)
        {
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, relativePath));
            // Only what lies inside the program's folder may be removed.
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                logger.Warning("Not deleting {Path}: it is outside the program's folder", fullPath);
                continue;
            }

            try
            {
                if (fileSystem.FileExists(fullPath))
                {
                    logger.Information("Deleting the file {Path} left by an earlier version", fullPath);
                    fileSystem.DeleteFile(fullPath, DeletionOptions.TryThreeTimes);
                }
                else if (fileSystem.DirectoryExists(fullPath))
                {
                    logger.Information("Deleting the folder {Path} left by an earlier version", fullPath);
                    fileSystem.DeleteDirectory(fullPath, DeletionOptions.TryThreeTimes);
                }
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Could not delete {Path}", fullPath);
            }
        }
    }

    static IReadOnlyList<string>? ReadPaths(string resourceName)
    {
        var assemblies = new[] { Assembly.GetEntryAssembly(), typeof(FileSystemCleaner).Assembly }
            .Concat(AppDomain.CurrentDomain.GetAssemblies())
            .Where(a => a != null && !a.IsDynamic)
            .Distinct();

        foreach (var assembly in assemblies)
        {
            using var stream = assembly!.GetManifestResourceStream(resourceName);
            if (stream == null) continue;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd()
                .Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
                .ToList();
        }

        return null;
    }
}
