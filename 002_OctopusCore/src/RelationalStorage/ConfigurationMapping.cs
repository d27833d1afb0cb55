/*
 * Maps documents of type T to the Configuration table; the optional-argument constructor first
 * runs the default one, then sets SingletonId.
 */
using Octopus.Data.Model;
using Nevermore.Mapping;

namespace Octopus.Core.RelationalStorage
{
    public class ConfigurationMapping<T> : DocumentMap<T> where T : IId
    {
        public ConfigurationMapping()
        {
            TableName = "Configuration";
        }

        public ConfigurationMapping(string? singletonId = null)
            : this()
        {
            SingletonId = singletonId;
        }
    }
}
