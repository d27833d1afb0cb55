/*
 * Loads health-check scripts embedded as resources beside this type, and pairs a PowerShell script
 * with a Bash script in one record.
 */
using System;
using Octopus.Core.Extensions;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public record HealthCheckScripts(
        string PowershellScript, string BashScript);

    public static class HealthCheckScriptUtils
    {
        public static string LoadScript(string fileName)
        {
            var type = typeof(HealthCheckScriptUtils);
            try
            {
                // The resource name is given relative to this type. An ArgumentNullException
                // raised here is rethrown with the full resource name, so the message points at
                // the script that could not be read.
                return ResourceReader.Read(type, $"Scripts.{fileName}");
            }
            catch (ArgumentNullException ex)
            {
                throw new ArgumentNullException("This is most likely because the script " +
                                                $"{type.Namespace}.Scripts.{fileName} does not exist", ex);
            }
        }
    }
}
