/*
 * Converts a Tentacle client Kubernetes image configuration into its message DTO. The image, feed
 * URL and username are copied. The password is wrapped with ToSensitiveString.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using Octopus.Tentacle.Client.Scripts.Models;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromKubernetesImageConfigurationToKubernetesImageConfigurationDto
{
    [return: NotNullIfNotNull(nameof(kubernetesImageConfiguration))]
    public static KubernetesImageConfigurationDto? Map(KubernetesImageConfiguration? kubernetesImageConfiguration)
    {
        // A null configuration gives a null DTO, as the NotNullIfNotNull attribute states.
        if (kubernetesImageConfiguration is null)
        {
            return null;
        }
        // The ?. keeps a null password null, so only a present password is wrapped.
        return new KubernetesImageConfigurationDto(kubernetesImageConfiguration.Image,
            kubernetesImageConfiguration.FeedUrl, kubernetesImageConfiguration.FeedUsername,
            kubernetesImageConfiguration.FeedPassword?.ToSensitiveString());
    }
}
