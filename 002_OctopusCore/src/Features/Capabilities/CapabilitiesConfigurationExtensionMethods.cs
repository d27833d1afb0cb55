/*
 * Decides which command and request types are left out of capability reporting by checking a type
 * against a fixed exclusion set; both capability handlers use it as a filter.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Skunkworks.MessageContracts;

namespace Octopus.Core.Features.Capabilities;

public static class CapabilitiesConfigurationExtensionMethods
{
    public static bool IsNotOnCapabilitiesExcludeList(this Type type)
    {
        return !ExcludedTypes.Contains(type);
    }
    
    static readonly HashSet<Type> ExcludedTypes = new HashSet<Type>
    {
        typeof(CreateCompletedDeploymentCommand),
        typeof(SkunkworksCommand)
    };
}
