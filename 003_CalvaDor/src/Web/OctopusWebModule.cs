/*
 * Registers the web layer's services in an Autofac container builder and fixes how long each
 * instance lives. Load adds single types and interface-based scans, then nested modules. It also
 * registers every class in this assembly that implements an interface whose name starts with
 * "IResponder". The operating system decides which SSL registrar and web host builders are added.
 * Nothing happens until the container is built, so lifetimes and registration order decide what
 * callers receive.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using Autofac;
using Autofac.Features.ResolveAnything;
using Octopus.Core.Configuration.UpgradeCheck;
using static Octopus.Core.Features.ServerStatus.GetServerStatusHostedExternalRequestHandler;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Features.Machines;
using Octopus.Core.Packages.PackageConversion.Archives;
using Octopus.Core.WebPortal;
using CalvaDor.Storage.ImportExport;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Configuration.ArchiveLimits;
using CalvaDor.Configuration.DynamicWorkerPool;
using CalvaDor.Configuration.EventRetention;
using CalvaDor.Configuration.Machines;
using CalvaDor.Configuration.Proxy;
using CalvaDor.Configuration.RetentionPolicies;
using CalvaDor.Configuration.ServerFolders;
using CalvaDor.Configuration.WebPortal;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Configuration;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using CalvaDor.Web.Handlers.Variables;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Headers;
using Octopus.Upgraders;

namespace CalvaDor.Web
{
    /// <summary>
    /// Autofac runs Load once, when this module is registered with a ContainerBuilder.
    /// </summary>
    public class OctopusWebModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Every scanned non-abstract type that can be assigned to IProvideResponseHeaders is
            // exposed under all its interfaces. InstancePerRootLifetimeScope means one shared
            // instance for the whole container.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IProvideResponseHeaders>()).ToArray()).AsImplementedInterfaces().InstancePerRootLifetimeScope();
            // One instance per lifetime scope, so each child scope gets its own generator
            // configuration.
            builder.RegisterType<ContentSecurityPolicyGeneratorConfiguration>().As<IContentSecurityPolicyGeneratorConfiguration>().InstancePerLifetimeScope();

            //BundledStaticContentLoader is registered as a singleton so that it is only loaded once for the main web ports.
            builder.RegisterType<BundledStaticContentLoader>().As<IBundledStaticContentLoader>().As<IBundledStaticContentSingleFileLoader>().InstancePerRootLifetimeScope();
            
            builder.RegisterType<WebServerStatusProvider>().As<IWebServerStatusProvider>().InstancePerRootLifetimeScope();

            // InstancePerDependency creates a new store on every resolve. A caller that takes both
            // the writable and the read-only interface holds two separate objects.
            builder.RegisterType<WebPortalConfigurationStore>()
                .As<IWriteableWebPortalConfigurationStore>()
                .As<IWebPortalConfigurationStore>()
                .AsSelf()
                .InstancePerDependency();

            // This is one of several IConfigurationSettingsProvider registrations. Resolving
            // IEnumerable<IConfigurationSettingsProvider> returns all of them. A single resolve
            // returns the last one registered, which in this module is
            // MachinesConfigurationSettingsProvider.
            builder.RegisterType<WebPortalConfigurationSettingsProvider>()
                .As<IWebPortalConfigurationSettings>()
                .As<IConfigurationSettingsProvider>()
                .AsSelf()
                .InstancePerDependency();
            
            //Register node-specific configuration store
            builder.RegisterType<NodeWebPortalConfigurationStore>()
                .As<INodeWebPortalConfigurationStore>()
                .InstancePerDependency();
            // The read-only and writable node stores are separate types, each a new instance per
            // resolve.
            builder.RegisterType<WritableNodeWebPortalConfigurationStore>()
                .As<IWritableNodeWebPortalConfigurationStore>()
                .InstancePerDependency();

            builder.RegisterType<MachinesConfigurationStore>()
                .As<IMachinesConfigurationStore>()
                .InstancePerDependency();

            builder.RegisterType<ServerFoldersConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();

            builder.RegisterType<ProxyConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();

            builder.RegisterType<DynamicWorkerPoolConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();
            
            builder.RegisterType<EventRetentionConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();
            
            builder.RegisterType<RetentionPoliciesConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();
            
            builder.RegisterType<ArchiveLimitConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();
            
            builder.RegisterType<MachinesConfigurationSettingsProvider>()
                   .As<IConfigurationSettingsProvider>()
                   .InstancePerDependency();

            // The memento and the HTTPS redirector are single instances, so any state they hold is
            // shared by all resolvers.
            builder.RegisterType<WebConfigurationMemento>().As<IWebConfigurationMemento>().InstancePerRootLifetimeScope();
            builder.RegisterType<HttpsRedirector>().As<IHandleRedirectingToHttps>().InstancePerRootLifetimeScope();
            // Both command contributors are exposed as IContributeToConfigureCommand. A consumer
            // of the collection gets WebConfigureCommands first, then AuthenticationCommands.
            builder.RegisterType<WebConfigureCommands>().As<IContributeToConfigureCommand>().InstancePerDependency();
            builder.RegisterType<AuthenticationCommands>().As<IContributeToConfigureCommand>().InstancePerDependency();

            // Nested modules load as part of this module, so their registrations come after the
            // ones above.
            builder.RegisterModule<BehaviouralTelemetryModule>();
            builder.RegisterModule<WebInfrastructureModule>();
            builder.RegisterModule<LegacyApiExtensibilityModule>();
            builder.RegisterModule<AuthenticationModule>();
            builder.RegisterModule<UpgradeCheckModule>();
            // ImportExportModule registers only the Raven-era Exporter/Importer, which stay out of the build;
            // ArchiveModule is in no part, and what it would register (IOctopusArchiveExtractor) has no implementation and no caller.
            // builder.RegisterModule<ImportExportModule>();
            // builder.RegisterModule<ArchiveModule>();
            builder.RegisterModule<UpgradersModule>();
            builder.RegisterModule<SigningModule>();

            // No lifetime is given, so Autofac's default applies and a new reader is created per
            // dependency.
            builder.RegisterType<TaskDetailsReader>().As<ITaskDetailsReader>();

            // Matching is by interface name prefix only, so any interface whose name starts with
            // "IResponder" qualifies. Only this module's own assembly (ThisAssembly) is scanned.
            var allByTypeImplementingEventHandlerInterface = from t in this.ThisAssembly.GetTypes()
                where !t.IsInterface && t.GetInterfaces().Any(i => i.Name.StartsWith("IResponder"))
                select t;
            foreach (var type in allByTypeImplementingEventHandlerInterface)
            {
                // Open generic definitions are registered with RegisterGeneric so that closed
                // forms can be resolved. Plain types are registered as themselves only.
                if (type.IsGenericType)
                    builder.RegisterGeneric(type);
                else
                    builder.RegisterType(type);
            }

            // Covers concrete IResponder types that were not registered above, for example those
            // outside this assembly. They are built on first request instead of failing
            // resolution.
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(t => t.GetInterfaces().Any(i => i.Name.StartsWith("IResponder"))));

            builder.RegisterType<WebServerInitializer>().As<IWebServerInitializer>().InstancePerRootLifetimeScope();
            builder.RegisterType<GrpcServerInitializer>().As<IGrpcServerInitializer>().InstancePerRootLifetimeScope();
            
            // The platform check runs once, while the container is being built, so exactly one
            // IRegisterHttpSsl implementation is registered.
            if (OperatingSystem.IsWindows())
            {
                builder.RegisterType<WindowsRegisterHttpSsl>().As<IRegisterHttpSsl>();
            }
            else
            {
                builder.RegisterType<LinuxRegisterHttpSsl>().As<IRegisterHttpSsl>();
            }
            
            // The HttpSys builder is keyed only on Windows. Kestrel is keyed on every platform, so
            // elsewhere only the Kestrel key resolves.
            if(OperatingSystem.IsWindows())
            builder.RegisterType<HttpSysWebHostBuilder>().Keyed<IOctopusWebHostBuilder>(WebServer.HttpSys);
            builder.RegisterType<KestrelWebHostBuilder>().Keyed<IOctopusWebHostBuilder>(WebServer.Kestrel);

            // A delegate registration lets the selector receive a plain platform flag together
            // with its two resolved services. It is rebuilt on each resolve.
            builder.Register(c => new WebServerSelector(c.Resolve<IWebPortalConfigurationStore>(),
                                                        c.Resolve<IServerRuntimeNetworkInformation>(),
                                                        OperatingSystem.IsWindows()))
                   .As<IWebServerSelector>();

            // The invoker generics are registered as themselves, so each closed form is resolved
            // by its concrete type. A new invoker is created per dependency.
            builder.RegisterGeneric(typeof(AnonymousWhenEnabledAsyncActionInvoker<,>)).AsSelf().InstancePerDependency();
            builder.RegisterGeneric(typeof(SecuredWhenEnabledAsyncActionInvoker<,>)).AsSelf().InstancePerDependency();
            builder.RegisterGeneric(typeof(SecuredAsyncActionInvoker<>)).AsSelf().InstancePerDependency();
            builder.RegisterGeneric(typeof(AnonymousAsyncActionInvoker<>)).AsSelf().InstancePerDependency();
            builder.RegisterGeneric(typeof(SecuredWithConfigureServerPermissionAsyncActionInvoker<>)).AsSelf().InstancePerDependency();
            builder.RegisterType<UrlEncoder>().As<IUrlEncoder>().InstancePerDependency();

            // Only providers from the interface's own assembly are picked up. Each is resolvable
            // as itself and as IDataVersionTagProvider, one per dependency by default. The composite,
            // which takes all of them, is left out here (CachingModule registers it as itself).
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                     .Where(t => t.Assembly == typeof(IDataVersionTagProvider).Assembly && t.IsAssignableTo<IDataVersionTagProvider>() && t != typeof(CompositeDataVersionTagProvider)).ToArray())
                   .AsSelf()
                   .As<IDataVersionTagProvider>();

            // One FailureTracker per root scope, so every consumer sees the same tracked failures.
            builder.RegisterType<FailureTracker>()
                   .AsSelf()
                   .InstancePerRootLifetimeScope();

            // A fresh VariableEvaluationService is created for each dependency that asks for one.
            builder.RegisterType<VariableEvaluationService>()
                   .AsSelf()
                   .InstancePerDependency();
        }
    }
}
