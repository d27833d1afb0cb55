/*
 * Converts paths between absolute form and form relative to the configured home directory.
 * MakeRelativeToHome strips the home prefix when present. MakeAbsolute joins relative paths onto
 * the home directory and leaves rooted ones alone.
 */
using System;
using System.IO;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Core.Util
{
    public class HomeDirectoryPathConverter : IHomeDirectoryPathConverter
    {
        private readonly IHomeConfiguration homeConfiguration;

        public HomeDirectoryPathConverter(IHomeConfiguration homeConfiguration)
        {
            this.homeConfiguration = homeConfiguration;
        }

        public string MakeRelativeToHome(string path)
        {
            // The trailing separator stops a sibling such as C:\Octopus2 from matching the home
            // C:\Octopus, and leaves the result with no leading separator.
            var currentHomeDirectory = homeConfiguration.HomeDirectory.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? homeConfiguration.HomeDirectory
                : homeConfiguration.HomeDirectory + Path.DirectorySeparatorChar;
            // The prefix match ignores case, and a path outside home is returned unchanged.
            if (!path.StartsWith(currentHomeDirectory, StringComparison.OrdinalIgnoreCase)) return path;
            return path.Substring(currentHomeDirectory.Length);
        }

        public string MakeAbsolute(string path)
        {
            // On Windows, a UNC prefix or a drive colon-backslash counts as absolute; elsewhere, a
            // leading slash or tilde-slash does. For example, "Logs" with home /opt/home becomes
            // /opt/home/Logs.
            if (PlatformDetection.IsRunningOnWindows
                ? path.StartsWith(@"\\") || path.Contains(@":\")
                : path.StartsWith("~/") || path.StartsWith("/"))
            {
                return path;
            }

            return Path.Combine(homeConfiguration.HomeDirectory, path);
        }
    }
}
