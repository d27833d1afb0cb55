/*
 * Maps the message-contract DeploymentEnvironmentType enum onto the matching core EnvironmentTypes
 * value, one case per member.
 */
using System;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Features.Environments;

namespace Octopus.Core.Model.Environments
{
    public static class DeploymentEnvironmentTypeExtensionMethods
    {
        public static EnvironmentType ToEnvironmentType(this DeploymentEnvironmentType type)
        {
            return type switch
            {
                DeploymentEnvironmentType.Static => EnvironmentTypes.Static,
                DeploymentEnvironmentType.Parent => EnvironmentTypes.Parent,
                DeploymentEnvironmentType.Ephemeral => EnvironmentTypes.Ephemeral,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }
    }
}
