/*
 * Wraps a dashboard configuration id as a case-insensitive string type. The constructor is
 * internal, so code in other assemblies goes through ToDashboardConfigurationId, which passes null
 * through as null.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Features.DashboardConfiguration.MessageContracts;

public class DashboardConfigurationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    internal DashboardConfigurationId(string value) : base(value)
    {
    }
}

public static class DashboardConfigurationIdExtensionMethods
{
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull("value")]
    public static DashboardConfigurationId? ToDashboardConfigurationId(this string? value)
    {
        return value != null
            ? new DashboardConfigurationId(value)
            : null;
    }
}
