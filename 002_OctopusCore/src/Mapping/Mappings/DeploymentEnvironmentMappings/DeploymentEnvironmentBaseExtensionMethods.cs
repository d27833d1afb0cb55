/*
 * Converts a deployment environment into the V2 resource shape for its kind: static, parent or
 * ephemeral. The choice follows the Type field first, then the runtime type for ephemeral
 * environments, and any other case throws NotSupportedException. Every branch turns a null or
 * empty description into an empty string and maps each tag id to its canonical id or name value.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;

public static class DeploymentEnvironmentBaseExtensionMethods
{
    public static BaseEnvironmentV2Resource ToBaseEnvironmentV2Resource(this DeploymentEnvironmentBase source)
    {
        // Static and Parent are tested before the ephemeral pattern, so an
        // EphemeralDeploymentEnvironment whose Type is Static or Parent is mapped by that Type.
        switch (source.Type)
        {
            case DeploymentEnvironmentType.Static:
            {
                var staticEnvironmentV2Resource = new StaticEnvironmentV2Resource(
                    source.Id.ToDeploymentEnvironmentId(),
                    source.SpaceId,
                    source.Slug,
                    source.Name,
                    source.SortOrder)
                {
                    Description = !string.IsNullOrEmpty(source.Description)
                        ? source.Description
                        : string.Empty,
                    AllowDynamicInfrastructure = source.AllowDynamicInfrastructure,
                    UseGuidedFailure = source.UseGuidedFailure,
                    EnvironmentTags = source.Tags.Select(t => t.TagId.ToTagCanonicalIdOrName().Value).ToList()
                };

                // Extension settings are copied only when the newly built resource exposes a
                // collection to fill. The parent and ephemeral branches copy none.
                if (staticEnvironmentV2Resource.ExtensionSettings != null)
                {
                    staticEnvironmentV2Resource.ExtensionSettings.ReplaceAll(source.ExtensionSettings);
                }

                return staticEnvironmentV2Resource;
            }
            case DeploymentEnvironmentType.Parent:
            {
                // Parent environments receive UseGuidedFailure through the constructor and carry
                // no dynamic-infrastructure flag. A null Tags collection yields an empty tag list.
                var parentEnvironmentV2Resource = new ParentEnvironmentV2Resource(
                        source.Id.ToDeploymentEnvironmentId(),
                        source.SpaceId,
                        source.Slug,
                        source.Name,
                        source.SortOrder,
                        source.UseGuidedFailure)
                    {
                        Description = !string.IsNullOrEmpty(source.Description)
                            ? source.Description
                            : string.Empty,
                        EnvironmentTags = source.Tags?.Select(t => t.TagId.ToTagCanonicalIdOrName().Value).ToList() ??
                                          new()
                    }
                    ;

                return parentEnvironmentV2Resource;
            }
            // Reached only when Type is neither Static nor Parent. The pattern binds the ephemeral
            // subtype so its ParentEnvironmentId can be passed to the constructor.
            case var _ when source is EphemeralDeploymentEnvironment ephemeralEnvironment:
            {
                var ephemeralEnvironmentV2Resource = new EphemeralEnvironmentV2Resource(
                        ephemeralEnvironment.Id.ToDeploymentEnvironmentId(),
                        ephemeralEnvironment.SpaceId,
                        ephemeralEnvironment.Slug,
                        ephemeralEnvironment.Name,
                        ephemeralEnvironment.SortOrder,
                        ephemeralEnvironment.ParentEnvironmentId)
                    {
                        Description = !string.IsNullOrEmpty(ephemeralEnvironment.Description)
                            ? ephemeralEnvironment.Description
                            : string.Empty,
                        EnvironmentTags = source.Tags?.Select(t => t.TagId.ToTagCanonicalIdOrName().Value).ToList() ??
                                          new()
                    }
                    ;

                return ephemeralEnvironmentV2Resource;
            }
            default:
                // Any environment that is not ephemeral and whose Type is neither Static nor
                // Parent ends here, with its Type shown in the message.
                throw new NotSupportedException($"Environment type {source.Type} is not supported.");
        }
    }
}
