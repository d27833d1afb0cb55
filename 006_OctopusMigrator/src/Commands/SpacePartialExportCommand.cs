/*
 * A space export limited to named projects. It reuses SpaceExportCommand unchanged apart from
 * three things: it adds filter options, it checks them in Start before the base Start runs, and it
 * overrides Config. The override makes the base build a PartialExporterConfiguration that carries
 * the project names, the optional release version and the ignore flags, together with the
 * inherited directory, task-log and clean settings. The base then performs its directory and
 * password checks, disk check, store initialization and export as usual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.ExportProcess;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Migrator.Commands
{
    public class SpacePartialExportCommand : SpaceExportCommand
    {
        /// <summary>
        /// Gets one entry per --project occurrence, kept in argument order and passed on as given.
        /// </summary>
        readonly List<string> projectNames = new List<string>();

        string releaseVersion;

        bool ignoreCertificates;
        bool ignoreMachines;
        bool ignoreDeployments;
        bool ignoreTenants;
        
        public SpacePartialExportCommand(Lazy<IStoreInitializer> storeInitializer,
            Lazy<IRawRelationalStore> storageEngine,
            Lazy<IAttachmentStore> attachmentStore,
            Lazy<IOctopusFileSystem> octopusFileSystem,
            IApplicationInstanceSelector instanceSelector,
            IClock clock,
            Serilog.ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger) : base(storeInitializer, storageEngine, attachmentStore,
            octopusFileSystem, instanceSelector, clock, logger, logFileOnlyLogger)
        {
            Options.Add("project=", "Project to filter export for. Specify this argument multiple times to add multiple projects", v => projectNames.Add(v));
            Options.Add("releaseVersion=", "[Optional] Release of provided project to filter export for (only to be used when specifying a single project)", v => releaseVersion = v);
            Options.Add("ignore-certificates", "[Optional] Excludes certificates from partial export", v => ignoreCertificates = true);
            Options.Add("ignore-machines", "[Optional] Excludes machines from partial export", v => ignoreMachines = true);
            Options.Add("ignore-deployments", "[Optional] Excludes deployments from partial export", v => ignoreDeployments = true);
            Options.Add("ignore-tenants", "[Optional] Excludes tenants from partial export", v => ignoreTenants = true);
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            var projectNameCount = projectNames.Count;
            // Requires at least one --project with a non-blank first name; the failure is an
            // ArgumentException, not a ControlledFailureException.
            if (projectNameCount == 0 || string.IsNullOrWhiteSpace(projectNames.First()))
            {
                throw new ArgumentException("Please specify a project name, e.g., --project=MyAwesomeProject");
            }

            // For example, --project=A --project=B --releaseVersion=1.2 is rejected, while
            // --project=A --releaseVersion=1.2 passes.
            if (projectNameCount > 1 && !string.IsNullOrWhiteSpace(releaseVersion))
            {
                throw new ArgumentException("The releaseVersion argument can only be used when exporting a single project");
            }
            
            // The filter checks run first, so they fail before the base's directory and password
            // checks or any store work.
            await base.Start(commandRuntime, cancellationToken);   
        }

        protected override ExporterConfiguration Config(StoredMasterKeyEncryption encryption, JsonSerializerSettings jsonSettings)
        {
            // Called by the base Start after the encryption and JSON settings have been derived
            // from the password.
            return new PartialExporterConfiguration(directory, encryption, jsonSettings, projectNames, releaseVersion, ignoreCertificates, ignoreMachines, ignoreDeployments, ignoreTenants, includeTaskLogs, cleanDirectory);
        }
    }
}
