/*
 * Autofac module that registers the four licensing types under their own type and every interface
 * they implement, with Autofac's default lifetime of a new instance per resolution.
 */
using Autofac;

namespace Octopus.Core.Licensing
{
    public class LicensingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<LicenseVerificationCertificateProvider>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<LicenseEvaluationSelector>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<LicenseVerifier>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<LicenseComplianceChecker>().AsSelf().AsImplementedInterfaces();
        }
    }
}
