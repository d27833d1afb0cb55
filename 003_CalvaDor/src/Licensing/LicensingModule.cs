/*
 * Autofac module that registers the licensing services, each as a single instance shared across
 * the container.
 */
using Autofac;
using Octopus.Core.Licensing;

namespace CalvaDor.Licensing
{
    public class LicensingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Exposed only as IInstallationIdProvider, while the other types are exposed both as
            // themselves and as every interface they implement.
            builder.RegisterType<InstallationIdProvider>().As<IInstallationIdProvider>().SingleInstance();
            builder.RegisterType<LicenseVerificationCertificateProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LicenseUsageProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LicenseVerifier>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LicenseComplianceChecker>().AsSelf().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<EmbeddedOctopusReleaseHistoryProvider>().AsSelf().AsImplementedInterfaces().SingleInstance();
        }
    }
}
