/*
 * Autofac module that registers the server-log services and then adds logger enrichment. The
 * registered services include storage, lookups, writers, named locks, the archiver wrapped in its
 * time-based decorator, and Microsoft.Extensions.Logging routed to Serilog. For any component
 * built by reflection whose constructors take a Serilog ILogger or Lazy<ILogger>, a step in the
 * resolve pipeline resolves the logger and tags it with the component's concrete type. Unless
 * enrichment is already running on this thread, it also tags the server node name and the enabled
 * feature toggles. The step then passes the logger as a typed parameter, so the constructor
 * receives the enriched logger in place of the plain one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Features.Decorators;
using Autofac.Features.ResolveAnything;
using Autofac.Features.Scanning;
using Microsoft.Extensions.Logging;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging;
using Octopus.FeatureToggles;
using Octopus.Shared.Configuration.Instances;
using Serilog;
using ILogger = Serilog.ILogger;

namespace CalvaDor.Orchestration.Logging;

public class LoggingModule : Module
{
    /// <summary>
    /// Guards against re-entry. Resolving the instance selector, node name provider or feature
    /// toggles can itself build components that take an ILogger, which runs this step again. While
    /// the flag is set, those nested resolves get only the type context. Because the flag is per
    /// thread, concurrent resolves on other threads still enrich fully.
    /// </summary>
    [ThreadStatic]
    static bool enrichingLogger;

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ServerLogService>().As<IServerLogService>().As<Octopus.Core.Model.Logging.IServerLogService>();
        builder.RegisterType<ServerInstanceUniqueToken>().As<IServerInstanceUniqueToken>().InstancePerRootLifetimeScope();

        // No lifetime is given, so Autofac's default applies and each resolve gets a new options
        // object with these values: one archive per day and 30 archive slots.
        builder.Register(_ => new RollingServerLogOptions
               {
                   ArchiveInterval = TimeSpan.FromDays(1),
                   //max number of archives to keep -- one a day will result in month of logs
                   ArchivesToKeep = 30
               })
               .AsSelf();

        builder.RegisterType<ServerLogStorage>().As<IServerLogStorage>().InstancePerRootLifetimeScope();
        builder.RegisterType<MultiNodeAwareFileBasedServerLogLookup>().As<MultiNodeAwareFileBasedServerLogLookup>().InstancePerRootLifetimeScope();
        builder.RegisterType<FileBasedServerLogLookup>().As<FileBasedServerLogLookup>().InstancePerRootLifetimeScope();
        builder.RegisterType<ServerLogLookup>().As<IServerLogLookup>().InstancePerRootLifetimeScope();
        builder.RegisterType<FileBasedServerLogDeleter>().As<IServerLogDeleter>().InstancePerRootLifetimeScope();
        builder.RegisterType<FileBasedServerLog>().As<IFileBasedServerLog>().InstancePerRootLifetimeScope();
        builder.RegisterType<FileBasedWriterBuilder>().As<IWriterBuilder>().InstancePerRootLifetimeScope();
        builder.RegisterType<FileBasedWriterLock>().As<IFileBasedWriterLock>().InstancePerRootLifetimeScope();
        builder.RegisterType<NamedLocks>().InstancePerRootLifetimeScope();
        builder.RegisterType<ServerLogWriterCache>().As<IServerLogWriterCache>().InstancePerRootLifetimeScope();
        builder.RegisterType<RollingServerLogStorage>().As<IRollingServerLogStorage>().InstancePerRootLifetimeScope();

        // Resolving ILogArchiver yields TimeBasedLogArchiver wrapping this LogArchiver.
        builder.RegisterType<LogArchiver>().As<ILogArchiver>();
        builder.RegisterDecorator<TimeBasedLogArchiver, ILogArchiver>();
        builder.RegisterType<Serilog.Extensions.Logging.SerilogLoggerFactory>().As<ILoggerFactory>().InstancePerRootLifetimeScope();

        builder.RegisterGeneric(typeof(Microsoft.Extensions.Logging.Logger<>))
               .As(typeof(ILogger<>))
               .InstancePerRootLifetimeScope();

        // A null logger makes the provider use Serilog's static Log.Logger, and false means the
        // provider will not dispose that logger.
        builder.Register(_ => new Serilog.Extensions.Logging.SerilogLoggerProvider(null, false))
               .As<ILoggerProvider>()
               .InstancePerRootLifetimeScope();

        builder.RegisterType<OriginalClientIpAddressRetriever>()
               .As<IOriginalClientIpAddressRetriever>()
               .InstancePerDependency();
    }

    /// <summary>
    /// Runs for each registration. Registrations that provide ILogger or ICorrelationIdProvider
    /// themselves are skipped, as are those not activated by reflection, because only reflection
    /// activation exposes constructors that can be inspected for a logger parameter.
    /// </summary>
    protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
    {
        // Sometimes autofac doesn't recognise it has already built the service (I think this can happen when we have multiple tenants)
        // and then it calls this method a second time. This results in us adding enrichment twice, so we check to see if we have already 
        // added this lambda previously.
        var serilogRegistered = registration.Services.OfType<TypedService>().Any(ts => ts.ServiceType == typeof(ILogger));
        if (serilogRegistered)
            return;
#pragma warning disable CS0618
        var correlationIdProviderRegistered = registration.Services.OfType<TypedService>().Any(ts => ts.ServiceType == typeof(ICorrelationIdProvider));
#pragma warning restore CS0618
        if (correlationIdProviderRegistered)
            return;

        if (registration.Activator is not ReflectionActivator reflectionActivator)
            return;
        if (!UsesLogger(reflectionActivator))
            return;

        // The handler adds its step when the registration's pipeline is built, so the step then
        // runs on every resolve of that component.
        registration.PipelineBuilding += (_, pipeline) =>
        {
            pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
            {
                var logger = context.Resolve<ILogger>();
                logger = EnrichWithRequestingComponent(registration, logger);
                if (!enrichingLogger)
                {
                    enrichingLogger = true;
                    try
                    {
                        logger = EnrichWithServerNodeName(context, logger);
                        logger = EnrichWithFeatureToggles(context, logger);
                    }
                    finally
                    {
                        // Resetting in finally matters: if a resolve throws and the flag stays
                        // set, this thread would skip node and toggle enrichment from then on.
                        enrichingLogger = false;
                    }
                }

                // Keeps any parameters the caller supplied and appends the logger.
                // ChangeParameters replaces the whole set, so the existing ones must be copied
                // first.
                var parameters = new List<Autofac.Core.Parameter>();
                parameters.AddRange(context.Parameters);
                parameters.Add(TypedParameter.From(logger));
                context.ChangeParameters(parameters);

                // Continues the pipeline, which selects and invokes the constructor using the
                // parameters above.
                next(context);
            });
        };
    }

    static ILogger EnrichWithRequestingComponent(IComponentRegistration registration, ILogger logger)
    {
        return logger.ForContext(registration.Activator.LimitType);
    }

    static ILogger EnrichWithServerNodeName(ResolveRequestContext context, ILogger logger)
    {
        var applicationInstanceSelector = context.Resolve<IApplicationInstanceSelector>();
        // Until an instance is loaded the node name is not read, and the logger is returned with
        // only the type context.
        if (!applicationInstanceSelector.CurrentInstanceIsLoaded)
            return logger;

        var serverNodeNameProvider = context.ResolveOptional<IServerNodeName>();
        if (serverNodeNameProvider == null)
            return logger;

        // Any exception from reading the name leaves the property off rather than failing the
        // component's resolve.
        string? serverNodeName;
        try
        {
            serverNodeName = serverNodeNameProvider.ServerNodeName;
        }
        catch
        {
            return logger;
        }

        return logger.ForContext("ServerNodeName", serverNodeName);
    }

    static ILogger EnrichWithFeatureToggles(ResolveRequestContext context, ILogger logger)
    {
        var fTLogging = context.Resolve<FeatureToggleLoggingFeatureToggle>();

        if (!fTLogging.IsEnabled)
            return logger;

        var featureToggles = context.Resolve<IEnumerable<InstanceFeatureToggle>>();
        // Only the names of toggles whose IsEnabled is true are attached, under the property
        // EnabledFeatureToggles.
        var featureToggleNames = featureToggles.Where(ft => ft.IsEnabled).Select(ft => ft.Name);
        logger = logger.ForContext("EnabledFeatureToggles", featureToggleNames);
        return logger;
    }

    /// <summary>
    /// Checks the parameters of every constructor the finder returns, not only the one that will be
    /// chosen. A Lazy&lt;ILogger&gt; parameter counts as using a logger.
    /// </summary>
    static bool UsesLogger(ReflectionActivator reflectionActivator)
    {
        var constructors = SafelyGetConstructors(reflectionActivator).SelectMany(ctor => ctor.GetParameters()).ToArray();
        return constructors.Any(pi => pi.ParameterType == typeof(ILogger)) || constructors.Any(pi => pi.ParameterType == typeof(Lazy<ILogger>));
    }

    static IEnumerable<System.Reflection.ConstructorInfo> SafelyGetConstructors(ReflectionActivator reflectionActivator)
    {
        try
        {
            return reflectionActivator.ConstructorFinder.FindConstructors(reflectionActivator.LimitType);
        }
        catch (NoConstructorsFoundException)
        {
            // A type with no usable constructors is treated as not using a logger, so no step is
            // attached.
            return [];
        }
    }
}
