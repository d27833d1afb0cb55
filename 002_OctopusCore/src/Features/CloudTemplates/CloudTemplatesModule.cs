/*
 * Registers the format identifier and the template handler factory with Autofac under their
 * interfaces, each as one shared instance per root lifetime scope, so every consumer under that
 * root receives the same objects.
 */
using Autofac;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;
using Serilog;
using AutofacRegistrationExtensions = Autofac.RegistrationExtensions;

namespace Octopus.Core.Features.CloudTemplates
{
    public class CloudTemplatesModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            AutofacRegistrationExtensions
                .RegisterType<FormatIdentifier>(builder)
                .As<IFormatIdentifier>()
                .InstancePerRootLifetimeScope();

            AutofacRegistrationExtensions
                .RegisterType<CloudTemplateHandlerFactory>(builder)
                .As<ICloudTemplateHandlerFactory>()
                .InstancePerRootLifetimeScope();
        }
    }
}
