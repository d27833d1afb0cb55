/*
 * Finds the CalvaDor server and Octopus migrator executables. Each public method gives
 * GetPathToExecutable two paths: a build folder four levels above the running program and a bare
 * file name beside it. Every candidate is tried with .exe and then without, made absolute against
 * AppContext.BaseDirectory, and the first file that exists wins. If none exists, a
 * FileNotFoundException lists every path tried.
 */
using System;
using System.IO;
using System.Linq;

namespace Octopus.Manager.Server.Util
{
    /// <summary>
    /// Finds the programs the manager drives: the server and the migrator are installed beside the
    /// manager, or stand in their build folders next to it.
    /// </summary>
    public static class CommandLine
    {
        const string PlatformPath = "net10.0";

        public static string PathToCalvaDorExe()
        {
            return GetPathToExecutable("CalvaDor server",
                Path.Combine("..", "..", "..", "..", "003_CalvaDor", "bin", "Debug", PlatformPath, "CalvaDor"),
                "CalvaDor");
        }

        public static string PathToOctopusMigratorExe()
        {
            return GetPathToExecutable("Octopus Migrator",
                Path.Combine("..", "..", "..", "..", "006_OctopusMigrator", "bin", "Debug", PlatformPath, "Octopus.Migrator"),
                "Octopus.Migrator");
        }

        static string GetPathToExecutable(string executableDescription, params string[] searchPaths)
        {
            // For the arguments (build, bare) the order becomes build.exe, bare.exe, build, bare,
            // so an .exe beats an extension-less file and the build folder beats the installed
            // copy.
            var paths = searchPaths.Select(p => p + ".exe")
                .Concat(searchPaths)
                .Select(ResolveAssemblyPath)
                .ToArray();

            var path = paths.FirstOrDefault(File.Exists);
            if (path == null)
                throw new FileNotFoundException($"The {executableDescription} executable was not found at any of the following paths: {Environment.NewLine}{string.Join(Environment.NewLine, paths)}");

            return path;
        }

        static string ResolveAssemblyPath(string pathToFile)
        {
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, pathToFile));
        }
    }
}
