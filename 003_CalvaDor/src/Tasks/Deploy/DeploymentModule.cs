/*
 * Autofac module that binds the deployment service interfaces to their concrete classes. No
 * lifetime is set, so Autofac's default applies, and each resolution gets a new instance.
 */
using Autofac;
using Octopus.Shared.Extensibility;
using Octopus.Shared.Startup;

namespace CalvaDor.Tasks.Deploy
{
    public class DeploymentModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<PackagePusher>().As<IPackagePusher>();
            builder.RegisterType<PackageDeployer>().As<IPackageDeployer>();
            builder.RegisterType<ScriptRunner>().As<IScriptRunner>();
            builder.RegisterType<JobPoller>().As<IJobPoller>();
            builder.RegisterType<SmtpClientWrapper>().As<ISmtpClient>();
        }
    }
}
