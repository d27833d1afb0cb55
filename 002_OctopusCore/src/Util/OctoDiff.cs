/*
 * Finds Octodiff.exe in the directory that holds the executing assembly and keeps the combined
 * path in a static field so later calls skip the lookup. When the file is absent, it throws
 * ApplicationException naming that directory.
 */
using System;
using System.IO;
using System.Reflection;
using Octopus.Shared.Util;

namespace Octopus.Core.Util
{
    public class OctoDiff
    {
        static string octoDiffPath;
        
        public static string GetFullPath()
        {
            if (octoDiffPath != null)
            {
                return octoDiffPath;
            }
            
            var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().FullLocalPath());

            octoDiffPath = Path.Combine(assemblyLocation, "Octodiff.exe");

            if (!File.Exists(octoDiffPath))
            {
                throw new ApplicationException($"Unable to find Octodiff.exe in {assemblyLocation}.");
            }

            return octoDiffPath;
        }
    }
}
