/*
 * Puts Microsoft.Extensions.Logging and Serilog loggers into the container, and injects a
 * per-component logger into reflection-built components whose constructors take ILogger. Load
 * registers the factory, the provider and a base logger tagged with the container's provenance.
 * AttachToComponentRegistration filters each registration it sees. For the ones it keeps, it adds
 * a pipeline step that puts in front of any caller-supplied parameters an ILogger scoped to the
 * concrete type, tagged with the server node name when one resolves.
 */
using Autofac;
using Autofac.Core;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Microsoft.Extensions.Logging;
using Octopus.Core.Configuration;
using Octopus.Core.Http;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Shared.Infrastructure.Logging;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;
using Serilog.Extensions.Logging;
using ILogger = Serilog.ILogger;

namespace Octopus.Migrator.Cli.Orchestration.Logging;

internal class LoggingModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // A single SerilogLoggerFactory for the root scope, shared by every ILoggerFactory
        // consumer.
        builder.RegisterType<SerilogLoggerFactory>()
                            .As<ILoggerFactory>()
                            .InstancePerRootLifetimeScope();
        // A null logger makes the provider write through the static Log.Logger, and false stops
        // disposal of the provider from disposing that global logger.
        builder.Register(_ => new SerilogLoggerProvider(null, false))
                            .As<ILoggerProvider>()
                            .InstancePerRootLifetimeScope();
        // Each resolve creates a new child of the static Log.Logger carrying ContainerProvenance.
        // Events only reach NLogSink once LogBootstrapper.Bootstrap has replaced Log.Logger.
        builder.Register(c => Log.Logger
                                 .ForContext("ContainerProvenance", c.Resolve<ContainerProvenance>().ToString()))
               .As<ILogger>()
               .InstancePerDependency();

        // Wraps whatever ILogger resolves, so the ContainerProvenance context is inherited. No
        // lifetime is set, so Autofac's default of a new instance per dependency applies.
        builder.Register(context => context.Resolve<Serilog.ILogger>().AsISystemLog())
               .As<ISystemLog>();

        builder.Register(c => new LogFileOnlyLogger())
               .As<ILogFileOnlyLogger>()
               .InstancePerLifetimeScope();
    }

    /// <summary>
    /// Autofac calls this for registrations added by other modules too. The early returns keep the
    /// injection step off components that are loggers themselves, correlation-id providers,
    /// non-reflection activators, or types that never take a logger.
    /// </summary>
    protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
    {
        if (registration.Services.OfType<TypedService>().Any(ts => ts.ServiceType == typeof(ILogger)))
        {
            // If the component being registered is itself an implementation of ILogger, don't do anything.
            return;
        }

        // A registration exposing ICorrelationIdProvider is left unchanged, even when its
        // constructor takes ILogger.
        if (registration.Services.OfType<TypedService>().Any(ts => ts.ServiceType == typeof(ICorrelationIdProvider)))
        {
            return;
        }

        // Only reflection activators expose constructors to inspect. Lambda and instance
        // registrations return here and get no injected logger.
        if (registration.Activator is not Autofac.Core.Activators.Reflection.ReflectionActivator reflectionActivator)
        {
            return;
        }

        // Looks at every constructor the finder returns, not only the one Autofac will eventually
        // pick.
        var resolvesLogger = UsesLogger(reflectionActivator);

        if (!resolvesLogger)
        {
            return;
        }

        // The step is added when the registration's resolve pipeline is built. It runs in the
        // parameter-selection phase, before a constructor is chosen and invoked.
        registration.PipelineBuilding += (_, pipeline) =>
                                         {
                                             pipeline.Use(PipelinePhase.ParameterSelection, (context, next) =>
                                                                                                   {
                                                                                                       // For a component of type Foo, ForContext(Type) sets
                                                                                                       // SourceContext to Foo's full name, and NLogSink
                                                                                                       // later uses that as the NLog logger name.
                                                                                                       var loggerToProvide = context.Resolve<ILogger>().ForContext(registration.Activator.LimitType);
                                                                                                       try
                                                                                                       {
                                                                                                           // If IServerNodeName cannot be resolved, the logger
                                                                                                           // is passed on without a ServerNodeName property.
                                                                                                           var serverNodeName = context.Resolve<IServerNodeName>();
                                                                                                           loggerToProvide = loggerToProvide.ForContext("ServerNodeName", serverNodeName.ServerNodeName);
                                                                                                       }
                                                                                                       catch (Exception)
                                                                                                       {
                                                                                                           // Only certain processes such as the task runner have this service so we need to swallow any errors
                                                                                                           // as only the task runner types will reference it.
                                                                                                       }
                                                                                                       
                                                                                                       // Putting the logger first means it matches an
                                                                                                       // ILogger constructor parameter ahead of any ILogger
                                                                                                       // the caller passed, while the caller's other
                                                                                                       // parameters still apply.
                                                                                                       context.ChangeParameters([TypedParameter.From(loggerToProvide), ..context.Parameters]);

                                                                                                       // Always call next
                                                                                                       next(context);
                                                                                                   });
                                         };
    }

    /// <summary>
    /// True when any constructor has a parameter typed exactly ILogger or Lazy&lt;ILogger&gt;.
    /// Other wrappers such as Func&lt;ILogger&gt; do not count.
    /// </summary>
    static bool UsesLogger(Autofac.Core.Activators.Reflection.ReflectionActivator reflectionActivator)
    {
        var parameters = SafelyGetConstructors(reflectionActivator)
                                                  .SelectMany(ctor => ctor.GetParameters())
                                                  .ToArray();
        return parameters.Any(pi => pi.ParameterType == typeof(ILogger))
               || parameters.Any(pi => pi.ParameterType == typeof(Lazy<ILogger>));
    }

    /// <summary>
    /// If the finder throws NoConstructorsFoundException, an empty list comes back, so the type
    /// counts as not using a logger instead of failing at registration.
    /// </summary>
    static IEnumerable<System.Reflection.ConstructorInfo> SafelyGetConstructors(Autofac.Core.Activators.Reflection.ReflectionActivator reflectionActivator)
    {
        try
        {
            return reflectionActivator.ConstructorFinder.FindConstructors(reflectionActivator.LimitType);
        }
        catch (Autofac.Core.Activators.Reflection.NoConstructorsFoundException)
        {
            return [];
        }
    }
}
