/*
 * Registers nine installer types with Autofac so each can be resolved by its concrete class or
 * through any interface it implements. No installer depends on another here, so registration order
 * does not matter.
 */
using Autofac;

namespace Octopus.Core.Defaults
{
    public class DefaultsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // No lifetime is given, so Autofac's default applies and each resolution creates a new
            // instance. AsSelf is needed because AsImplementedInterfaces alone would stop the
            // class being resolvable by its own type.
            builder.RegisterType<DefaultCertificateInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultUpgradeAvailabilityInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultGroupsInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultPermissionsInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultBackupConfigurationInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultAzureCertificateInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultSmtpConfigurationInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultProjectGroupInstaller>().AsSelf().AsImplementedInterfaces();
            builder.RegisterType<DefaultRetentionPoliciesInstaller>().AsSelf().AsImplementedInterfaces();
        }
    }
}
