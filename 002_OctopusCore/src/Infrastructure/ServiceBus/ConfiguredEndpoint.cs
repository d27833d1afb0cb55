using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using NodaTime.Serialization.JsonNet;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.ServiceBus.DataBus;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Json;
using Octopus.TinyTypes.Json;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    public abstract class ConfiguredEndpoint : IConfiguredEndpoint
    {
        /// <summary>
        /// Assigned in the constructor through RecreateEndpointConfiguration, so it is never null
        /// after construction.
        /// </summary>
        IStartableEndpointWithExternallyManagedContainer endpoint = null!;
        ServiceCollection serviceCollection = null!;

        protected ConfiguredEndpoint(string endpointName,
            Action<EndpointConfiguration> configureEndpointCallback,
            EndpointBehaviorHooks hooks,
            ILogger logger)
        {
            this.endpointName = endpointName;
            this.configureEndpointCallback = configureEndpointCallback;
            this.hooks = hooks;
            this.logger = logger;
            serviceCollection = new ServiceCollection();
            // The constructor calls this before any subclass constructor body runs, so overrides
            // must not rely on subclass state.
            RecreateEndpointConfiguration();
        }

        public abstract bool IsEnabled { get; }

        public static JsonSerializerSettings CreateEndpointJsonSerializerSettings(IMasterKeyEncryption masterKeyEncryption)
        {
            var serializerSettings = new JsonSerializerSettings();
            // Date strings are kept as strings instead of being turned into DateTime, leaving
            // parsing to the registered converters such as the Instant converter.
            serializerSettings.DateParseHandling = DateParseHandling.None;
            serializerSettings.Converters = [
                    new TinyTypeJsonConverter(),
                    NodaConverters.InstantConverter,
                    new VariableConverter(masterKeyEncryption),
                    new PropertyValueConverter(masterKeyEncryption),
                    new SensitiveStringConverter(masterKeyEncryption),
                    new SensitiveStringArrayConverter(masterKeyEncryption),
                    new OctopusVersionConverter(allowNonSemVer: true),
                    new ScriptFileWithContentConverter(),
                    new StringEnumConverter()
                ];
            // The custom contract resolver is used for every type.
            serializerSettings.ContractResolver = new PrivateMemberContractResolver();
            // Type names are written and read for objects, so polymorphic message payloads can be
            // rebuilt, and type names must stay stable across releases.
            serializerSettings.TypeNameHandling = TypeNameHandling.Objects;
            return serializerSettings;
        }

        /// <summary>
        /// Fills the Autofac container from the collection that NServiceBus wrote its registrations
        /// into, so this must run after RecreateEndpointConfiguration.
        /// </summary>
        public virtual void ConfigureContainer(ContainerBuilder builder)
        {
            // This lets us bootstrap a Autofac container with services registered in Microsoft.Extensions.DependencyInjection.
            builder.Populate(serviceCollection);
        }

        public async Task<IEndpointInstance> Start(
            IServiceProvider serviceProvider,
            CancellationToken cancellationToken = default)
        {
            // NServiceBus won't `await` its startup tasks, which are required before the message session/pump can be started.
            // This can cause the `Activity.Current` to be incorrectly shared, which means unrelated messages could share the
            // same `trace_id`. So we clear `Activity.Current` before starting the endpoint.
            Activity.Current = null;
            
            return await endpoint.Start(serviceProvider, cancellationToken);
        }

        /// <summary>
        /// Builds a new EndpointConfiguration and a new service collection every time.
        /// ConfigureContainer must run again afterwards, or the container keeps the old
        /// registrations.
        /// </summary>
        public void RecreateEndpointConfiguration()
        {
            // No licence is configured: the program holds none, so NServiceBus runs under its own
            // terms for a program without a licence.
            var endpointConfiguration = new EndpointConfiguration(endpointName);

            endpointConfiguration.Pipeline.Register(
                new DelayedMessageBehavior.Registration(logger, hooks));

            endpointConfiguration.Pipeline.Register(
                new ProtectAgainstSendingDelayedCommandsBehaviour(),
                ProtectAgainstSendingDelayedCommandsBehaviour.Description);

            endpointConfiguration.Pipeline.Register(new DataBusMessageExpirationBehavior.Registration(hooks));

            endpointConfiguration.Conventions().Add(new OctopusMessageContractsMessageConvention());

            // The callback runs after the built-in behaviours and conventions are registered, so
            // it can add to them or override them.
            configureEndpointCallback(endpointConfiguration);

            //Note: this is different from NServiceBus default but creates it's own serviceCollection to start off with
            serviceCollection = new ServiceCollection();
            // This collection receives the NServiceBus registrations and is later copied into
            // Autofac by ConfigureContainer.
            endpoint = EndpointWithExternallyManagedContainer.Create(endpointConfiguration, serviceCollection);
        }

        readonly string endpointName;
        readonly Action<EndpointConfiguration> configureEndpointCallback;
        readonly EndpointBehaviorHooks hooks;
        readonly ILogger logger;

        /// <summary>
        /// Reads the current endpoint each time, so after recreation it refers to the new endpoint.
        /// </summary>
        public Lazy<IMessageSession> MessageSession => endpoint.MessageSession;
    }
}
