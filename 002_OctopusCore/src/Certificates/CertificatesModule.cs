/*
 * Autofac module that binds six certificate services to their interfaces, so a container built
 * with it resolves each interface to the concrete type listed here.
 */
using Autofac;
using Octopus.Core.Features.Certificates.Mapping;
using Octopus.Core.Model.Certificates;
using Octopus.Upgraders;

namespace Octopus.Core.Certificates
{
    public class CertificatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // None of these registrations sets a lifetime, so Autofac's default of a new instance
            // per dependency applies.
            builder.RegisterType<CertificateFinder>().As<ICertificateFinder>();
            builder.RegisterType<CertificateGenerator>().As<ICertificateGenerator>();
            builder.RegisterType<UpgradeScriptCertificateParser>().As<IUpgradeScriptCertificateParser>();
            builder.RegisterType<CreateCertificateResourceFromCertificate>().As<ICreateCertificateResourceFromCertificate>();
            builder.RegisterType<CertificateUsagesReadModelBuilder>().As<ICertificateUsagesReadModelBuilder>();
            builder.RegisterType<CertificateUsagesReadModelProvider>().As<ICertificateUsagesReadModelProvider>();
        }
    }
}
