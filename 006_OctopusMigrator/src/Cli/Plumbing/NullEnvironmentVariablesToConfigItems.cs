/*
 * Implements environment-variable mapping with no effect. SetEnvironmentValues ignores its input,
 * every configuration lookup returns null, and no environment variables are listed as supported.
 */
using System.Collections.Generic;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;

namespace Octopus.Migrator.Cli.Plumbing;

internal class NullEnvironmentVariablesToConfigItems : IMapEnvironmentValuesToConfigItems
{
    public void SetEnvironmentValues(Dictionary<string, string> variableNamesToValues)
    {
    }

    public string GetConfigurationValue(string configurationSettingName)
    {
        return null;
    }

    public HashSet<EnvironmentVariable> SupportedEnvironmentVariables { get; } = new HashSet<EnvironmentVariable>();
}
