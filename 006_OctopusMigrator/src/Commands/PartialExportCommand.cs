/*
 * Narrows the export to named projects. The constructor adds filter options on top of the
 * inherited export options, and Start checks those filters before handing control to the inherited
 * Start. Config is overridden so that the export is configured with the project names, the
 * optional release version and the ignore flags, alongside the inherited directory, task-log and
 * clean settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Migrator.ExportProcess;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Migrator.Commands
{
    public class PartialExportCommand : ExportCommand
    {
        /// <summary>
        /// Gets one entry per --project occurrence, in argument order.
        /// </summary>
        readonly List<string> projectNames = new List<string>();

        string releaseVersion;

        bool ignoreCertificates;
        bool ignoreMachines;
        bool ignoreDeployments;
        bool ignoreTenants;

        public PartialExportCommand(Lazy<IStoreInitializer> storeInitializer, Lazy<IRelationalStoreFactory> storageEngine, Lazy<IAttachmentStore> attachmentStore, Lazy<IOctopusFileSystem> octopusFileSystem, IApplicationInstanceSelector instanceSelector, IClock clock)
            : base(storeInitializer, storageEngine, attachmentStore, octopusFileSystem, instanceSelector, clock)
        {
            Options.Add("project=", "Project to filter export for. Specify this argument multiple times to add multiple projects", v => projectNames.Add(v) );
            Options.Add("releaseVersion=", "[Optional] Release of provided project to filter export for (only to be used when specifying a single project)", v => releaseVersion = v);
            Options.Add("ignore-certificates", "[Optional] Excludes certificates from partial export", v => ignoreCertificates = true);
            Options.Add("ignore-machines", "[Optional] Excludes machines from partial export", v => ignoreMachines = true);
            Options.Add("ignore-deployments", "[Optional] Excludes deployments from partial export", v => ignoreDeployments = true);
            Options.Add("ignore-tenants", "[Optional] Excludes tenants from partial export", v => ignoreTenants = true);
        }

        protected override void Start()
        {
            var projectNameCount = projectNames.Count;
            // Fails when no --project was given, or when the first one given is blank.
            if (projectNameCount == 0 || string.IsNullOrWhiteSpace(projectNames.First()))
            {
                throw new ArgumentException("Please specify a project name, e.g., --project=MyAwesomeProject");
            }

            // A release version can only narrow a single project. For example, two projects plus
            // --releaseVersion is rejected, while one project with it is accepted.
            if (projectNameCount > 1 && !string.IsNullOrWhiteSpace(releaseVersion))
            {
                throw new ArgumentException("The releaseVersion argument can only be used when exporting a single project");
            }
            
            // The filter checks come before the base Start, so bad filter arguments stop the
            // command before the base runs.
            base.Start();   
        }

        protected override ExporterConfiguration Config(StoredMasterKeyEncryption encryption, JsonSerializerSettings jsonSettings)
        {
            // directory, includeTaskLogs and cleanDirectory are inherited from the base class.
            return new PartialExporterConfiguration(directory, encryption, jsonSettings, projectNames, releaseVersion, ignoreCertificates, ignoreMachines, ignoreDeployments, ignoreTenants, includeTaskLogs, cleanDirectory);
        }
    }
}
