/*
 * Registers the manager's types with Autofac and builds its main window. Types registered with
 * RegisterType alone use Autofac's default per-dependency lifetime, so each resolve gives a fresh
 * object. InstanceSelectionModel is the exception: it is shared within the root scope, so
 * everything resolved from that scope sees one selection. ShellView comes from a factory that
 * builds OctopusManagerView by hand and places it in the shell.
 */
using System.Reflection;
using System.Windows;
using Autofac;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security.MasterKey;
using Octopus.Manager.Server.Infrastructure.Logging;
using Octopus.Manager.Server.OctopusConfiguration.ExportWizard;
using Octopus.Manager.Server.OctopusConfiguration.ImportWizard;
using Octopus.Manager.Server.OctopusConfiguration.SetupWizard;
using Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard;
using Octopus.Manager.Server.Shared.DeleteWizard;
using Octopus.Manager.Server.Shared.ProxyWizard;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration
{
    public class OctopusModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<ShellViewModel>();

            builder.RegisterType<OctopusManagerModel>();
            builder.RegisterType<OctopusSetupWizardLauncher>();
            builder.RegisterType<WebBindingsWizardLauncher>();
            builder.RegisterType<ExportWizardLauncher>();
            builder.RegisterType<ImportWizardLauncher>();
            builder.RegisterType<ProxyWizardLauncher>();
            builder.RegisterType<DeleteWizardLauncher>();

            builder.RegisterType<SqlServerExpressConfigurer>();
            // Registered through a delegate, so each resolve of ShellView runs CreateShell.
            builder.Register(CreateShell).As<ShellView>();

            // One instance per root lifetime scope, with its applicationName constructor parameter
            // fixed to Octopus.
            builder.RegisterType<InstanceSelectionModel>().AsSelf()
                .InstancePerRootLifetimeScope()
                .WithParameter("applicationName", ApplicationName.Octopus);

            builder.RegisterType<MasterKeyChecker>().As<IMasterKeyChecker>();

            // LoggingModule's registrations are loaded as part of this module.
            builder.RegisterModule<LoggingModule>();

            // Datastore configuration
            RelationalStoreModule.RegisterRelationalStoreServices(builder);
        }

        ShellView CreateShell(IComponentContext container)
        {
            // Every dependency comes from the context handed to the factory, and the view receives
            // them in its constructor's parameter order.
            var octopusSetupWizardLauncher = container.Resolve<OctopusSetupWizardLauncher>();
            var model = container.Resolve<ShellViewModel>();
            var shell = new ShellView("Octopus Manager", model);
            // The instance picker is switched on before the manager view is attached.
            shell.EnableInstanceSelection();
            shell.SetViewContent(new OctopusManagerView(container.Resolve<OctopusManagerModel>(),
                container.Resolve<IApplicationInstanceManager>(),
                container.Resolve<IApplicationInstanceStore>(),
                container.Resolve<InstanceSelectionModel>(),
                octopusSetupWizardLauncher,
                container.Resolve<WebBindingsWizardLauncher>(),
                container.Resolve<ExportWizardLauncher>(),
                container.Resolve<ImportWizardLauncher>(),
                container.Resolve<ProxyWizardLauncher>(),
                container.Resolve<DeleteWizardLauncher>())
            );
            // Only the height is set; the width stays as ShellView defines it.
            shell.Height = 720;
            return shell;
        }
    }
}
