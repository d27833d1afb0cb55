/*
 * Entry point: creates the program with its name, version details and arguments, prepares
 * transient-fault retries and the exception knowledge base, then runs it. BuildContainer wires the
 * dependency container. Each module adds its services there, and each command is registered under
 * the verb that selects it on the command line.
 */
using System;
using Autofac;
using Octopus.Migrator.Commands;
using Octopus.Migrator.Properties;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Security;
using Octopus.Shared.Startup;
using Octopus.Shared.Time;
using Octopus.Shared.Util;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Shared.Versioning;
using Octopus.Diagnostics;

namespace Octopus.Migrator
{
    class Program : OctopusProgram
    {
        public Program(string[] commandLineArguments)
            : base("Octopus Deploy: Migrator",
                   OctopusMigrator.Version.ToString(),
                   OctopusMigrator.InformationalVersion,
                   OctopusMigrator.EnvironmentInformation,
                   commandLineArguments)
        {
            // Both run in the constructor, before Run, so retries and the decryption-failure rule
            // are in place before any command executes.
            Nevermore.TransientFaultHandling.InitializeRetryManager();
            ExceptionKnowledgeBaseInitializer.Initialize();
        }

         static int Main(string[] args)
        {
            var program = new Program(args);
            return program.Run();
        }

        protected override IContainer BuildContainer(string instanceName)
        {
            var builder = new ContainerBuilder();
            // Configuration is scoped to the Migrator application name and the instance name
            // passed in.
            builder.RegisterModule(new ConfigurationModule(ApplicationName.Migrator, instanceName));
            builder.RegisterModule(new ServerConfigurationModule());
            builder.RegisterModule(new LoggingModule());
            builder.RegisterModule(new OctopusFileSystemModule());
            builder.RegisterModule(new CertificatesModule());
            builder.RegisterModule(new TimeModule());
            builder.RegisterModule(new StorageModule());
            builder.RegisterModule(new MigratorModule());
            // VersioningModule receives this assembly, so version details come from the migrator
            // itself.
            builder.RegisterModule(new VersioningModule(GetType().Assembly));
            
            
            // Each command is registered under a verb and a description; for example, "export"
            // selects ExportCommand.
            builder.RegisterCommand<MigrateCommand>("migrate", "Imports data from an Octopus 2.6 backup");
            builder.RegisterCommand<ImportFilesCommand>("import", "Imports data from an Octopus 3.0+ export directory");
            builder.RegisterCommand<ExportCommand>("export", "Exports all configuration data to a directory");
            builder.RegisterCommand<PartialExportCommand>("partial-export", "Exports configuration data to a directory filtered by projects");
            builder.RegisterCommand<SpaceImportFilesCommand>("space-import", "Imports data from an Octopus Space export directory");
            builder.RegisterCommand<SpaceExportCommand>("space-export", "Exports all Octopus Space configuration data to a directory");
            builder.RegisterCommand<SpacePartialExportCommand>("space-partial-export", "Exports Octopus Space configuration data to a directory filtered by projects");
            
            return builder.Build();
        }
    }
}
