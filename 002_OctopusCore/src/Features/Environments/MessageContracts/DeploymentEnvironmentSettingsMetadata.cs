/*
 * Pairs an extension's id with its Metadata; GetEnvironmentMetadataResponse returns a list of
 * these.
 */
using CalvaDor.Extensibility.Metadata;

namespace Octopus.Core.Features.Environments.MessageContracts;

public class DeploymentEnvironmentSettingsMetadata
{
    public string ExtensionId { get; set; }

    public Metadata Metadata { get; set; }
}
