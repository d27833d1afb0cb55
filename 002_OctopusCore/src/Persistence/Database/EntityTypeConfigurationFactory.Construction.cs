using System;
using System.Linq;
using Autofac;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.RelationalStorage.Converters;

namespace Octopus.Core.Persistence.Database
{
    public partial class EntityTypeConfigurationFactory
    {
        /// <summary>
        /// Builds one instance of each configuration type. The configurations take the JSON value
        /// converters and comparers of their column types, so those are made here from the given
        /// serializer settings and cloner, one per column type.
        /// </summary>
        public EntityTypeConfigurationFactory(IRelationalStorageJsonSerializerSettings settings, ICloner cloner, Type[] entityTypeConfigurationTypes)
        {
            EntityTypeConfigurationTypes = entityTypeConfigurationTypes;

            var builder = new ContainerBuilder();
            builder.RegisterInstance(settings).As<IRelationalStorageJsonSerializerSettings>();
            builder.RegisterInstance(cloner).As<ICloner>();
            builder.RegisterGeneric(typeof(JsonValueConverter<>)).AsSelf().SingleInstance();
            builder.RegisterGeneric(typeof(JsonValueComparer<>)).AsSelf().SingleInstance();
            builder.RegisterGeneric(typeof(VariableSetJsonValueConverter<>)).AsSelf().SingleInstance();
            builder.RegisterGeneric(typeof(CompressedJsonValueConverter<>)).AsSelf().SingleInstance();
            builder.RegisterType<CompressedJsonJRawValueConverter>().AsSelf().SingleInstance();
            builder.RegisterType<JRawValueComparer>().AsSelf().SingleInstance();
            builder.RegisterType<JsonGzipCompressor>().AsSelf().SingleInstance();
            foreach (var type in entityTypeConfigurationTypes)
            {
                builder.RegisterType(type).AsSelf().SingleInstance();
            }

            container = builder.Build();
            configs = entityTypeConfigurationTypes.Select(type => container.Resolve(type)).ToArray();
        }
    }
}
