/*
 * Wires up the licensing services in Autofac. Root-scoped registrations share one instance across
 * the container, InstancePerLifetimeScope ones create one per scope, and registrations with no
 * stated lifetime build a new instance on each resolve. Feature checkers are registered as an open
 * generic. Assembly scanning registers every non-abstract feature, parser and policy type, so each
 * closed checker can receive its feature instance.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Installations;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Schemes;
using Octopus.Core.Features.Licensing.Schemes.Policies;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing
{
    public class LicensingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<InstallationIdProvider>().As<IInstallationIdProvider>()
                   .InstancePerRootLifetimeScope();

            // ILicenseChecker is a single root-scope instance, while ICachedLicenseChecker below
            // is created once per lifetime scope.
            builder.RegisterType<LicenseChecker>()
                   .As<ILicenseChecker>()
                   .InstancePerRootLifetimeScope();

            builder.RegisterType<CachedLicenseChecker>()
                   .As<ICachedLicenseChecker>()
                   .InstancePerLifetimeScope();

            // The lambda resolves only IRawSqlQueryExecutor for the constructor. With no lifetime
            // stated, each resolve builds a new calculator.
            builder.Register(cc => new TaskLimitUsageCalculator(cc.Resolve<IRawSqlQueryExecutor>()))
                   .As<ITaskLimitUsageCalculator>();

            builder.RegisterType<SelfHostedUserUsageCalculator>().AsSelf();
            builder.RegisterType<SelfHostedTaskLimitPolicy>().AsSelf();
            builder.RegisterType<SelfHostedLimitsLicensePolicy>().AsSelf();
            builder.RegisterType<SelfHostedLicensingScheme>().AsSelf().InstancePerRootLifetimeScope();

            builder.RegisterType<OctopusCloudUserUsageCalculator>().AsSelf();
            builder.RegisterType<OctopusCloudTaskLimitPolicy>().AsSelf();
            builder.RegisterType<OctopusCloudLimitsLicensePolicy>().AsSelf();
            builder.RegisterType<OctopusCloudLicensingScheme>().AsSelf().InstancePerRootLifetimeScope();

            builder.RegisterType<RawLicenseRepository>()
                   .As<ILicenseRepository>()
                   .InstancePerRootLifetimeScope();

            builder.RegisterType<CalvaDorInstallationDate>()
                   .As<ICalvaDorInstallationDate>()
                   .InstancePerRootLifetimeScope();
            
            builder.RegisterType<RunningCalvaDorSoftwareDetailsForLicensing>()
                   .As<IRunningCalvaDorSoftwareDetailsForLicensing>()
                   .InstancePerRootLifetimeScope();

            builder.RegisterType<SelfHostedUserUsageCalculator>().AsSelf();
            builder.RegisterType<OctopusCloudUserUsageCalculator>().AsSelf();
            
            builder.RegisterType<TargetLimitUsageCalculator>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<TenantUsageLimitCalculator>().AsSelf().InstancePerRootLifetimeScope();
            // Both tenant limit policies are registered as ILicensingPolicy. Resolving
            // IEnumerable<ILicensingPolicy> therefore yields both, while resolving a single
            // ILicensingPolicy gets whichever of the two is registered later, here the Octopus
            // Cloud one.
            builder.RegisterType<SelfHostedTenantLimitPolicy>().As<ILicensingPolicy>().AsSelf();
            builder.RegisterType<OctopusCloudTenantLimitPolicy>().As<ILicensingPolicy>().AsSelf();

            builder.RegisterType<TaskCapProvider>()
                   .As<ITaskCapProvider>()
                   .InstancePerRootLifetimeScope();
            
            // This checker is scoped per lifetime scope, unlike the root-scoped task cap provider
            // it sits beside.
            builder.RegisterType<PriorityTaskLicenseChecker>().As<IPriorityTaskLicenseChecker>()
                   .InstancePerLifetimeScope();

            // LicenseFeatureState checking
            
            builder.RegisterGeneric(typeof(LicenseFeatureChecker<>)).As(typeof(ILicenseFeatureChecker<>))
                   .InstancePerLifetimeScope();
            
            // Each concrete feature type is registered both as itself and as its interfaces. That
            // is what lets the open-generic LicenseFeatureChecker<T> receive a T instance in its
            // constructor when a closed ILicenseFeatureChecker<T> is resolved.
            builder
                .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                                               .Where(t => t.IsAssignableTo<ILicenseFeature>()).ToArray())
                .AsImplementedInterfaces()
                .AsSelf()
                .InstancePerLifetimeScope();

            // Parsers and policies are registered only through their interfaces, not AsSelf.
            // Consumers must therefore request the interface, or a collection of it, rather than
            // the concrete type.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                                                  .Where(t => t.IsAssignableTo<ILicenseFeatureParser>() ||
                                                              t.IsAssignableTo<ILicenseFeaturePolicy>()).ToArray())
                   .AsImplementedInterfaces()
                   .InstancePerLifetimeScope();
        }
    }
}
