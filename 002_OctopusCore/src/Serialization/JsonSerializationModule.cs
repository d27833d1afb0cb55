/*
 * An Autofac module that registers the JSON serialization services. It registers
 * JsonSerialization, every scanned OctopusJsonSerializer subtype not marked for explicit
 * registration, the API contract serializer and the schema factory. It also attaches, once per
 * process, a TypeDescriptor converter to every scanned tiny type.
 */
using System.ComponentModel;
using Autofac;
using Autofac.Core;
using Octopus.Core.Converters;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.HostServices;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization
{
    public class JsonSerializationModule : Module
    {
        /// <summary>
        /// A process-wide flag: 0 until the first RegisterTinyTypeConverters call sets it to 1.
        /// </summary>
        static int registered;

        protected override void Load(ContainerBuilder builder)
        {
            // When ModuleGuard.Add returns false, this module adds no registrations to the
            // builder.
            if (!ModuleGuard.Add(builder, this))
            {
                return;
            }

            base.Load(builder);

            builder.RegisterType<JsonSerialization>().InstancePerRootLifetimeScope();

            // IsDefined is called with inherit set to true, so subclasses of a type marked
            // ExplicitRegistrationSerializer are left out as well.
            builder
                .RegisterTypes(AppDomainScanner
                    .NonAbstractOctopusTypes
                    .Where(t => t.IsAssignableTo<OctopusJsonSerializer>() && !t.IsDefined(typeof(ExplicitRegistrationSerializer), true)).ToArray())
                .AsSelf()
                .InstancePerRootLifetimeScope();

            // Registered per lifetime scope, unlike the root-scoped registrations, so each child
            // scope gets its own instance.
            builder.RegisterType<ApiContractSerializer>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<JsonSchemaFactory>()
                .As<IJsonSchemaFactory>()
                .InstancePerRootLifetimeScope();

            RegisterTinyTypeConverters();
        }

        public static void RegisterTinyTypeConverters()
        {
            // Don't double register
            var oldval = Interlocked.CompareExchange(ref registered, 1, 0);
            // CompareExchange sets the flag before the scan runs. Only the first caller across all
            // threads and containers attaches the attributes; any later call returns at once, even
            // while that first call is still running.
            if (oldval != 0)
            {
                return;
            }

            var tinyTypes = AppDomainScanner
                .NonAbstractOctopusTypes
                .Where(t =>
                {
                    // The whole base chain is walked, so indirect subclasses count. For example,
                    // Foo : Bar with Bar : TinyType<string> matches on the second step.
                    var baseType = t.BaseType;
                    while (baseType != null)
                    {
                        if (baseType.IsGenericType &&
                            baseType.GetGenericTypeDefinition() == typeof(TinyType<>))
                        {
                            return true;
                        }

                        baseType = baseType.BaseType;
                    }

                    return false;
                });

            foreach (var tinyType in tinyTypes)
            {
                Type converterType = typeof(TinyTypeConverter<>).MakeGenericType(tinyType);
                // TypeDescriptor attributes apply process-wide, so TypeDescriptor.GetConverter on
                // the tiny type then yields TinyTypeConverter of that type.
                TypeDescriptor.AddAttributes(tinyType, new TypeConverterAttribute(converterType));
            }
        }
    }
}
