/*
 * Holds one ready-built instance per entity type configuration, hands back the instance whose
 * runtime type is requested, and disposes its container when disposed.
 */
using System;
using System.Linq;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.RelationalStorage.Converters;

namespace Octopus.Core.Persistence.Database
{
    public partial class EntityTypeConfigurationFactory : IDisposable
    {
        private readonly IContainer container;
        private readonly object[] configs;
        public readonly Type[] EntityTypeConfigurationTypes;

        /// <summary>
        /// Takes the configuration types from
        /// DocumentTypeExtensionMethods.EntityTypeConfigurations.
        /// </summary>
        public EntityTypeConfigurationFactory(IRelationalStorageJsonSerializerSettings settings, ICloner cloner) : this(settings, cloner, DocumentTypeExtensionMethods.EntityTypeConfigurations.ToArray())
        {
        }

        public object Create(Type entityConfigType)
        {
            // Matches the exact runtime type, so a subclass does not match, and it throws
            // InvalidOperationException when nothing matches.
            return configs.First(c => c.GetType() == entityConfigType);
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
