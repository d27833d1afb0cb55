/*
 * Gives the configuration-document mapping its type to map, DynamicWorkerPoolConfiguration,
 * through GetTypeToMap.
 */
using System;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.DynamicWorkerPool
{
    public class DynamicWorkerPoolConfigurationMapping : IConfigurationDocumentMapper
    {
        public Type GetTypeToMap()
        {
            return typeof(DynamicWorkerPoolConfiguration);
        }
    }
}
