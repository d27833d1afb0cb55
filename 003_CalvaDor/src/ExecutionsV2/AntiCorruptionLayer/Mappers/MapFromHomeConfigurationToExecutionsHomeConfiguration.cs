/*
 * Copies only the home directory of an IHomeConfiguration into a new ExecutionsHomeConfiguration.
 */
using CalvaDor.ExecutionsV2.Model.Configuration;
using Octopus.Shared.Configuration;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromHomeConfigurationToExecutionsHomeConfiguration
{
    public static ExecutionsHomeConfiguration Map(IHomeConfiguration homeConfiguration)
    {
        return new ExecutionsHomeConfiguration(homeConfiguration.HomeDirectory);
    }
}
