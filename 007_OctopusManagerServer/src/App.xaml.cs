/*
 * Boots the server manager as a WPF app. It relaunches itself elevated when needed, parses the
 * command line, builds an Autofac container after a prerequisite check, optionally reconfigures
 * every instance, then shows the shell. OnStartup drives the whole sequence. ConfigureContainer
 * may end the process before the container exists. The reconfigure pass must run after the
 * container is built because it resolves the instance store, logger and per-instance models from
 * it. The app ends through the explicit Shutdown after the shell dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using Autofac;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.Modules;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Manager.Server.Configuration;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Infrastructure.Logging;
using Octopus.Manager.Server.OctopusConfiguration;
using Octopus.Manager.Server.PreReq;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Util;
using Serilog;
using RawSqlQueryExecutorModule = Octopus.Core.Persistence.Database.RawSqlQueryExecutorModule;

namespace Octopus.Manager.Server
{
    public partial class App
    {
        private const string EventLogSource = "Octopus";
        /// <summary>
        /// Holds the switches recognised before the command is picked out; Parse returns the
        /// arguments it does not match.
        /// </summary>
        readonly OptionSet commonOptions = new OptionSet();

        protected override void OnStartup(StartupEventArgs e)
        {
            UnhandledErrorTrapper.Initialize();

            // Without elevation the app relaunches itself with the same arguments and this process
            // exits, so nothing below runs unelevated, including the event source creation that
            // needs administrator rights.
            if (!ElevationHelper.IsElevated)
            {
                ElevationHelper.Elevate(e.Args);
                Environment.Exit(0);
            }

            var reconfigure = false;

            commonOptions.Add("reconfigure", "Reconfigure the targeted services", v => reconfigure = true);

            base.OnStartup(e);
            // Set before any window opens, so closing the prerequisite window or the reconfigure
            // dialogs does not end the app before the shell appears.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The first argument left after option parsing, stripped of slashes and dashes, or
            // "octopus" when none is given.
            var command = NormalizeCommand(GetCommandLineSwitch(commonOptions.Parse(e.Args)));
            var container = ConfigureContainer(command, e.Args).BeginRootLifetimeScope();

            // Registers the event log source in the Application log if absent, then reconfigures
            // each instance before the shell opens.
            if (reconfigure)
            {
                if (!EventLog.SourceExists(EventLogSource))
                {
                    EventLog.CreateEventSource(EventLogSource, "Application");
                }

                ReconfigureCalvaDorServiceAndUpgradeDatabaseSchema(container);
            }

            CreateAndShowShell(container);
        }

        IContainer ConfigureContainer(string command, string[] args)
        {
            // Registrations
            var containerBuilder = new ContainerBuilder();

            containerBuilder.RegisterModule(new CertificatesModule());
            containerBuilder.RegisterModule(new LoggingModule());
            containerBuilder.RegisterModule(new RawSqlQueryExecutorModule());
            containerBuilder.RegisterModule(new OctopusFileSystemModule());

            containerBuilder.RegisterType<CertificateGenerator>().As<ICertificateGenerator>();
            containerBuilder.RegisterType<CommandLineRunner>().As<ICommandLineRunner>();

            containerBuilder.RegisterModule(new ManagerConfigurationModule(ApplicationName.OctopusDeploy));

            // The prerequisite window is modal; unless it returns true the process exits with code
            // 0 before the server modules are registered.
            if (!HasPrerequisites(new CalvaDorPrerequisiteProfile()))
            {
                Environment.Exit(0);
            }

            containerBuilder.RegisterModule(new ServerConfigurationModule());

            containerBuilder.RegisterModule(new OctopusModule());
            containerBuilder.RegisterProvenance(this);

            return containerBuilder.Build();
        }

        static bool HasPrerequisites(IPrerequisiteProfile profile)
        {
            var preReqWindow = new PreReqWindow(profile);
            // ShowDialog returns a nullable bool, so a null or false result both count as missing
            // prerequisites.
            return preReqWindow.ShowDialog() == true;
        }

        /// <summary>
        /// Reconfigures the Octopus Deploy services, and as part of that process the database schema will be upgraded
        /// by passing the command `database --instance --upgrade` to the server when the database can be reached.
        /// </summary>
        void ReconfigureCalvaDorServiceAndUpgradeDatabaseSchema(IComponentContext container)
        {
            var store = container.Resolve<IApplicationInstanceStore>();
            var logger = container.Resolve<ILogger>();
            // The default instance goes first; each instance gets its own model resolved and
            // loaded from its record.
            foreach (var instance in GetInstancesWithDefaultFirst(store))
            {
                var model = container.Resolve<OctopusManagerModel>();
                model.Load(instance);
                var title = instance.InstanceName == ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.OctopusDeploy)
                    ? "Reconfiguring CalvaDor..."
                    : "Reconfiguring CalvaDor " + instance.InstanceName + "...";
                string[] commandsToRun;
                var canConnect = false;

                // A blank connection string skips the test, so no upgrade is requested; a failed
                // test or an exception, logged as a warning, also leaves canConnect false and
                // defers the upgrade to the next restart.
                if (!string.IsNullOrWhiteSpace(model.DatabaseConnectionString))
                {
                    try
                    {
                        canConnect = new SqlServerManager(new SqlConnectionStringProvider(model.DatabaseConnectionString), logger).TestConnection();
                    }
                    catch (Exception e)
                    {
                        canConnect = false;
                        logger.Warning(e, "Unable to upgrade the database schema for instance {Instance} as part of the software upgrade. The database schema will be upgraded when the CalvaDor restarts.", model.InstanceName);
                    }
                }

                commandsToRun = canConnect
                    ? new[] {"database --instance --upgrade"}
                    : new string[0];

                // The dialog runs the service watcher's reconfigure commands, with the upgrade
                // command added only when the database answered.
                RunProcessDialog.ShowDialog(MainWindow, model.ServiceWatcher.GetReconfigureCommands(commandsToRun), title, model.LogsDirectory, true);
            }
        }

        static IEnumerable<ApplicationInstanceRecord> GetInstancesWithDefaultFirst(IApplicationInstanceStore applicationInstanceStore)
        {
            var instances = applicationInstanceStore.ListInstances();

            // Example: instances B, A and the default come back as default, A, B; Except removes
            // the default records, and the rest are sorted by name.
            var defaultInstances = instances.Where(x => x.InstanceName == ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.OctopusDeploy)).ToArray();
            var otherInstances = instances.Except(defaultInstances)
                .OrderBy(x => x.InstanceName);
            return defaultInstances.Concat(otherInstances);
        }

        void CreateAndShowShell(IComponentContext container)
        {
            var shell = container.Resolve<ShellView>();
            MainWindow = shell;
            // ShowDialog blocks until the shell closes; the explicit Shutdown is then needed
            // because of the OnExplicitShutdown mode.
            shell.ShowDialog();
            Shutdown();
        }
        
        static string NormalizeCommand(string command)
        {
            if (!string.IsNullOrWhiteSpace(command))
                return command;
            return "octopus";
        }

        static string GetCommandLineSwitch(IEnumerable<string> args)
        {
            // Example: "/upgrade" becomes "upgrade" and "--foo" becomes "foo"; an empty argument
            // list yields an empty string.
            return (args.FirstOrDefault() ?? string.Empty)
                .Replace("/", "")
                .Replace("-", "");
        }
    }
}
