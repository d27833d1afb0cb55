/*
 * Converts a Kubernetes image configuration DTO into the Tentacle client model. It copies the
 * image and feed details and unwraps the password from its wrapper.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using Octopus.Tentacle.Client.Scripts.Models;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromKubernetesImageConfigurationDtoToKubernetesImageConfiguration
{
    [return: NotNullIfNotNull(nameof(dto))]
    public static KubernetesImageConfiguration? Map(KubernetesImageConfigurationDto? dto)
    {
        if (dto is null)
        {
            return null;
        }
        // The ?. keeps a missing password null instead of throwing.
        return new KubernetesImageConfiguration(dto.Image, dto.FeedUrl, dto.FeedUsername, dto.FeedPassword?.Value);
    }
}
