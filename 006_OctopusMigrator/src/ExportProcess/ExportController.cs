/*
 * Exports an instance's stored documents and configuration into a folder tree of JSON files,
 * reading through one transaction on the source database. Export prepares the output folder, opens
 * the transaction, picks a filtered or unfiltered data source based on the configuration's runtime
 * type, then calls the Write methods in a fixed order and commits. The transaction, data source
 * and result are fields that are set only inside Export, so every Write method, the protected ones
 * included, must run during that call. Each file write returns a status that is counted into the
 * result, and the result is logged at the end. Several writers catch exceptions per item and count
 * them as errors, so one bad document does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Configuration;
using Octopus.Core.Validation;
using Octopus.Core.Versioning;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.WebPortal;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Time;
using IRelationalTransaction = Nevermore.IRelationalTransaction;
using PropertyValue = Octopus.Variables.PropertyValue;

namespace Octopus.Migrator.ExportProcess
{
    public class ExportController
    {
        /// <summary>
        /// Shared with the writer built in the constructor; its Directory is the root of every path
        /// below, and its runtime type decides between a partial and a full export.
        /// </summary>
        private readonly ExporterConfiguration configuration;
        private readonly ExportWriter writer;
        /// <summary>
        /// Starts as the default logger; the second constructor replaces it with the system log it
        /// is given.
        /// </summary>
        private readonly ILog log = Log.Octopus();
        private readonly IRelationalStore sourceStore;
        /// <summary>
        /// Stays null when the first constructor is used, which is why CopyActivityLogs reads it
        /// with a null-conditional.
        /// </summary>
        private readonly IOctopusPaths octopusPaths;

        private readonly IOctopusFileSystem fileSystem;
        private readonly IClock clock;
        /// <summary>
        /// Set only by Export and disposed when Export ends; every Load, Query and Insert in this
        /// class goes through it.
        /// </summary>
        private IRelationalTransaction transaction;
        /// <summary>
        /// Built from the transaction in Export, so it is null until then; project lists,
        /// deployments, releases and tenant variables all come from it, which makes them follow the
        /// partial filter.
        /// </summary>
        private IExportDataSource dataSource;

        /// <summary>
        /// A fresh tally for each Export call; every Increment in the class adds to it.
        /// </summary>
        private ExportResult result;

        /// <summary>
        /// The writer is built here from the same configuration and file system, so file names,
        /// JSON settings and output folder all agree with what this controller uses for its paths.
        /// </summary>
        public ExportController(ExporterConfiguration configuration, IRelationalStore sourceStore, IAttachmentStore attachmentStore, IOctopusFileSystem fileSystem, IClock clock)
        {
            this.configuration = configuration;
            this.sourceStore = sourceStore;
            this.fileSystem = fileSystem;
            this.clock = clock;
            writer = new ExportWriter(configuration, fileSystem, attachmentStore);
        }

        /// <summary>
        /// Reads the documents from the same database as the raw store, through a document store
        /// opened on its connection string with the program's document mappings.
        /// </summary>
        public ExportController(ExporterConfiguration configuration, IRawRelationalStore sourceStore, IAttachmentStore attachmentStore, IOctopusFileSystem fileSystem, IClock clock, IOctopusPaths octopusPaths, IRawEventStore eventStore, ISystemLog systemLog)
            : this(configuration, OpenDocumentStore(sourceStore), attachmentStore, fileSystem, clock)
        {
            // The chained constructor has already run by this point, so these assignments override
            // its defaults.
            this.octopusPaths = octopusPaths;
            log = systemLog;
        }

        /// <summary>
        /// Builds a document store on the same database that the raw store points to, so that typed
        /// documents can be loaded by id and queried.
        /// </summary>
        internal static IRelationalStore OpenDocumentStore(IRawRelationalStore rawStore)
        {
#pragma warning disable CS0618 // the document store needs the connection string itself
            // The connection string is read once and captured by the lambda below, so the document
            // store opens its connections with that same value.
            var connectionString = rawStore.ConnectionString;
#pragma warning restore CS0618
            // TypeNameHandling.Auto writes and reads a type name wherever a value's runtime type
            // differs from its declared type, so polymorphic properties keep their concrete types
            // when they are deserialized.
            return new RelationalStore(() => connectionString, "Octopus Migrator", new SqlCommandFactory(), RelationalMappingsFactory.StaticMappings,
                new Newtonsoft.Json.JsonSerializerSettings { TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto }, null);
        }

        public ExportResult Export()
        {
            // The informational version is logged for diagnosis, while the metadata below records
            // the assembly's numeric version.
            var version = typeof(ExportResult).Assembly.GetInformationalVersion();
            log.Info($"Migrator assembly version {version}");
            // The machine name, assembly version and local time are captured before any work
            // starts and are written as metadata.json at the export root.
            var metadata = new ServerMetadata(System.Environment.MachineName, GetType().Assembly.GetName().Version, clock.GetLocalTime());

            // Runs before the transaction opens, so a purge or a directory failure happens without
            // ever touching the database.
            PrepareDirectory();

            // Both inserts and selects are marked retriable because this transaction is used for
            // reads and also for the single event insert.
            using (transaction = sourceStore.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select))
            {
                result = new ExportResult();

                // Has to come after BeginTransaction, because both data source types are
                // constructed with the transaction.
                dataSource = GetDataSource();

                // Records the export as an event in the source database, inside the same
                // transaction; Commit is reached only when every step below succeeds, so the event
                // is committed only for an export that ran to the end.
                transaction.Insert(BuildEvent());
                writer.WriteFile(configuration.Directory, "metadata.json", metadata);

                // Projects come first, and each one also writes its variable set, process,
                // scripts, channels and triggers; deployments and releases later look projects up
                // again by id to name their folders.
                WriteProjects(dataSource.GetProjects());
                Write("ProjectGroup", dataSource.GetProjectGroups());
                WriteCommunityActionTemplates(dataSource.GetCommunityActionTemplates());
                WriteLibraryVariableSets(dataSource.GetLibraryVariableSets());
                WriteActionTemplates(dataSource.GetActionTemplates());
                WriteActionTemplateVersions(dataSource.GetActionTemplateVersions());
                WriteDeployments(dataSource.GetDeployments());
                WriteReleases(dataSource.GetReleases());
                Write("Lifecycle", dataSource.GetLifeCycles());
                Write("Environment", dataSource.GetEnvironments());
                Write("Feed", dataSource.GetFeeds());
                WriteTenants(dataSource.GetTenants());
                // Tag sets are queried directly rather than through the data source, so a partial
                // export includes all of them.
                Write("TagSet", transaction.Query<TagSet>().Stream());
                Write("Machine", dataSource.GetMachines());
                Write("Account", dataSource.GetAccounts());
                Write("MachinePolicy", dataSource.GetMachinePolicies());
                Write("ServerTask", dataSource.GetServerTasks());
                Write("Event", dataSource.GetEvents());
                Write("Team", dataSource.GetTeams());
                Write("User", dataSource.GetUsers());
                Write("Subscriptions", dataSource.GetSubscriptions());
                Write("Certificate", dataSource.GetCertificates());
                Write("UserRole", dataSource.GetUserRoles());
                WriteApiKeys(dataSource.GetApiKeys());

                // The configuration writers come after all the documents; each one skips quietly
                // when it has nothing to write.
                WriteCertificateConfig();
                WriteLicenseConfig();
                WriteSmtpConfig();
                WriteFeaturesConfig();
                WriteServerConfig();
                WriteWebConfig();
                WriteExtensionsConfig();

                // Task logs are copied last and only when the configuration asks for them.
                CopyActivityLogs();

                transaction.Commit();

                // Statistics are logged only on success; an exception leaves Export before this
                // point without returning a result.
                ReportStatistics(result, "Results of export");
                return result;
            }
        }

        /// <summary>
        /// The directory is created first so that the purge and the emptiness check both have
        /// something to act on.
        /// </summary>
        private void PrepareDirectory()
        {
            var directory = configuration.Directory;
            log.InfoFormat("Exporting to '{0}'", directory);
            fileSystem.EnsureDirectoryExists(directory);
            // A clean export removes the existing contents and returns early, so the warning below
            // only ever applies when files were left in place.
            if (configuration.CleanDirectory)
            {
                fileSystem.PurgeDirectory(configuration.Directory, DeletionOptions.TryThreeTimes);
                return;
            }

            // Without cleaning, the new files go alongside whatever is already there, which is why
            // this only warns.
            if (!fileSystem.DirectoryIsEmpty(directory))
            {
                log.Warn("Output directory is not empty, this may have unintended consequences");
            }
        }

        /// <summary>
        /// Builds the audit event text from the kind of export. For example, a partial
        /// configuration with projects "Web" and "Api" and no release version gives "Exported copy
        /// of configuration, filtered for projects `Web, Api` to", followed by the directory.
        /// </summary>
        private Event BuildEvent()
        {
            var message = "Exported complete copy of configuration to ";
            var partialConfig = configuration as PartialExporterConfiguration;

            if (partialConfig != null)
            {
                // The plural "projects" is chosen only when more than one name is given; the
                // release form adds the version after the names.
                message = string.IsNullOrEmpty(partialConfig.ReleaseVersion)
                    ? string.Format("Exported copy of configuration, filtered for {0} `{1}` to", partialConfig.ProjectNames.Count > 1 ? "projects" : "project", string.Join(", ", partialConfig.ProjectNames))
                    : string.Format("Exported copy of configuration, filtered for {0} `{1}` release {2} to", partialConfig.ProjectNames.Count > 1 ? "projects" : "project", string.Join(", ", partialConfig.ProjectNames), partialConfig.ReleaseVersion);
            }

            // The id is allocated from the transaction so that the event can be inserted in that
            // same transaction.
            return Event.Build(EventCategory.General)
                               .Append(message)
                               .Append(configuration.Directory)
                               .WithUsername(System.Environment.UserName)
                               .Build(transaction.AllocateId(typeof(Event)));
        }

        /// <summary>
        /// A PartialExporterConfiguration yields a data source that filters by its project names
        /// and release; any other configuration exports everything.
        /// </summary>
        private IExportDataSource GetDataSource()
        {
            var partialConfig = configuration as PartialExporterConfiguration;
            return partialConfig == null ? new UnfilteredExportDataSource(transaction) : new PartialExportDataSource(transaction, partialConfig);
        }

        /// <summary>
        /// Each project gets its own folder Projects/&lt;sanitised name&gt;, but the file names
        /// inside it use the raw project name. There is no try/catch here, so a failed load or
        /// write stops the whole export.
        /// </summary>
        private void WriteProjects(IEnumerable<Project> projects)
        {
            foreach (var project in projects)
            {
                var safeProjectName = PathSegmentValidator.MakeValid(project.Name);
                var directoryPath = Path.Combine(configuration.Directory, "Projects", safeProjectName);
                var status = writer.WriteFile(directoryPath, project.Name + ".json", project);
                result.Increment(status, "Project");

                // The project's variable set and deployment process are loaded by the ids stored
                // on the project, and both are written beside the project file.
                var variableSet = transaction.LoadRequired<VariableSet>(project.VariableSetId);
                var variableSetStatus = writer.WriteFile(directoryPath, project.Name + "-VariableSet.json", variableSet);
                // The second label records where the variable set came from, so project, library
                // and snapshot variable sets are tallied apart.
                result.Increment(variableSetStatus, "VariableSet", "Project");

                var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
                var deploymentProcessStatus = writer.WriteFile(directoryPath, project.Name + "-DeploymentProcess.json", deploymentProcess);
                result.Increment(deploymentProcessStatus, "DeploymentProcess", "Project");

                // The process that was just loaded is passed on, so its script properties are read
                // without loading it again.
                WriteStepScripts(project, deploymentProcess, directoryPath);
                WriteChannels(project);
                WriteProjectTriggers(project);
            }
        }

        /// <summary>
        /// Writes each action's scripts as separate files named "&lt;project&gt; - &lt;step&gt; -
        /// &lt;action&gt; - ...". For example, project "Web", step "Deploy" and action "Run" give
        /// "Web - Deploy - Run - Script" plus the extension for the script's syntax.
        /// </summary>
        private void WriteStepScripts(Project project, DeploymentProcess process, string directoryPath)
        {
            foreach (var step in process.Steps)
            {
                foreach (var action in step.Actions)
                {
                    var baseFilename = project.Name + " - " + step.Name + " - " + action.Name;

                    PropertyValue syntaxPropertyValue;
                    // When an action has no syntax property, the PowerShell extension is used.
                    var scriptSyntaxMeta = ScriptSyntaxMeta.PowerShell;
                    if (action.Properties.TryGetValue(SpecialVariables.Action.Script.Syntax, out syntaxPropertyValue))
                    {
                        scriptSyntaxMeta = ScriptSyntaxMeta.FromName(syntaxPropertyValue.Value);
                    }
                    var extension = "." + scriptSyntaxMeta.Extension;

                    PropertyValue scriptBodyPropertyValue;
                    if (action.Properties.TryGetValue(SpecialVariables.Action.Script.ScriptBody, out scriptBodyPropertyValue))
                    {
                        WriteScript(directoryPath, baseFilename + " - Script" + extension, scriptBodyPropertyValue.Value);
                    }

                    // Every property whose key starts with the custom-scripts prefix becomes its
                    // own file, named after the rest of the key with no extension added.
                    var customScripts = action.Properties.Where(a => a.Key.StartsWith(SpecialVariables.Action.CustomScripts.Prefix));
                    foreach (var kvp in customScripts)
                    {
                        // Replace strips every occurrence of the prefix from the key, not only the
                        // leading one.
                        var name = kvp.Key.Replace(SpecialVariables.Action.CustomScripts.Prefix, "");
                        WriteScript(directoryPath, baseFilename + " - " + name, kvp.Value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Triggers are streamed by project id into ProjectTriggers/&lt;project&gt;; the try/catch
        /// is per trigger, so one failure is counted and logged and the loop moves on.
        /// </summary>
        private void WriteProjectTriggers(Project project)
        {
            foreach (var projectTrigger in transaction.Query<ProjectTrigger>().Where("[ProjectId] = @projectId").Parameter("projectId", project.Id).Stream())
            {
                try
                {
                    log.VerboseFormat("Writing project trigger {0}", projectTrigger.Id);

                    var safeProjectName = PathSegmentValidator.MakeValid(project.Name);
                    var directoryPath = Path.Combine(configuration.Directory, "ProjectTriggers", safeProjectName);
                    // The sanitiser is applied to the whole file name, ".json" included.
                    var fileName = PathSegmentValidator.MakeValid(projectTrigger.Name + ".json");
                    var status = writer.WriteFile(directoryPath, fileName, projectTrigger);
                    result.Increment(status, "ProjectTrigger", "Project");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write project trigger");
                    log.Error(ex, "Could not write project trigger " + projectTrigger.Id);
                }
            }
        }

        /// <summary>
        /// The project list is taken once from the data source, so lookups by id use the same
        /// filter as the export.
        /// </summary>
        private void WriteDeployments(IEnumerable<Deployment> deployments)
        {
            var projects = dataSource.GetProjects().ToList();
            foreach (var deployment in deployments)
            {
                try
                {
                    // First throws when the deployment's project is not in the list; the catch
                    // below turns that into a counted error for this deployment alone.
                    var project = projects.First(p => p.Id.Equals(deployment.ProjectId));
                    var safeProjectName = PathSegmentValidator.MakeValid(project.Name);
                    // Each deployment gets its own folder Deployments/<project>/<deployment id>,
                    // which holds the deployment and its snapshots.
                    var deploymentDirectoryPath = Path.Combine(configuration.Directory, "Deployments", safeProjectName, deployment.Id.Value);
                    var status = writer.WriteFile(deploymentDirectoryPath, "deployment.json", deployment);
                    result.Increment(status, "Deployment");

                    WriteVariableSetSnapshotForDeployment(deployment, deploymentDirectoryPath);
                    WriteDeploymentProcessSnapshot(deployment, deploymentDirectoryPath);
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write deployment");
                    log.Error(ex, "Could not write deployment " + deployment.Id);
                }
            }
        }

        /// <summary>
        /// The process snapshot is written under the same file name as the release version of this
        /// overload, but each goes to its own folder.
        /// </summary>
        private void WriteDeploymentProcessSnapshot(Deployment deployment, string directoryPath)
        {
            var deploymentProcessSnapshot = transaction.Load<DeploymentProcess>(deployment.DeploymentProcessId);

            var status = writer.WriteFile(directoryPath, "deployment-process-snapshot.json", deploymentProcessSnapshot);
            result.Increment(status, "DeploymentProcess", "DeploymentSnapshot");
        }

        private void WriteVariableSetSnapshotForDeployment(Deployment deployment, string directoryPath)
        {
            var variableSetSnapshot = transaction.Load<VariableSet>(deployment.ManifestVariableSetId);

            // A deployment whose manifest variable set cannot be loaded simply has no snapshot
            // file, and nothing is counted.
            if (variableSetSnapshot == null)
                return;

            var status = writer.WriteFile(directoryPath, "variable-set-snapshot.json", variableSetSnapshot);
            result.Increment(status, "VariableSet", "DeploymentSnapshot");
        }

        /// <summary>
        /// Projects come from the data source, but every channel is loaded whatever the filter, so
        /// any channel a release names can be found by id.
        /// </summary>
        private void WriteReleases(IEnumerable<Release> releases)
        {
            var projects = dataSource.GetProjects().ToList();
            var channels = transaction.Query<Channel>().ToList();

            foreach (var release in releases)
            {
                try
                {
                    log.VerboseFormat("Writing release {0}", release.Id);

                    var project = projects.First(p => p.Id.Equals(release.ProjectId));
                    // A missing project or channel makes First throw; the catch counts it and
                    // skips that release.
                    var channel = channels.First(p => p.Id.Equals(release.ChannelId));

                    var safeProjectName = PathSegmentValidator.MakeValid(project.Name);
                    var safeChannelName = PathSegmentValidator.MakeValid(channel.Name);
                    // The release folder is Releases/<project>/<channel>/<version>; the version is
                    // used as it stands, while the project and channel names are sanitised.
                    var releaseDirectoryPath = Path.Combine(configuration.Directory, "Releases", safeProjectName, safeChannelName, release.Version);

                    var status = writer.WriteFile(releaseDirectoryPath, "release.json", release);
                    result.Increment(status, "Release");

                    WriteVariableSetSnapshotForRelease(release, releaseDirectoryPath);
                    WriteDeploymentProcessSnapshot(release, releaseDirectoryPath);
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write Release");
                    log.Error(ex, "Could not write release " + release.Id);
                }
            }
        }

        private void WriteDeploymentProcessSnapshot(Release release, string directoryPath)
        {
            log.VerboseFormat("  Writing deployment process snapshots for release {0}", release.Id);
            // The snapshot id is converted to a legacy string id before the load.
            var deploymentProcessSnapshot = transaction.Load<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId.ToLegacyStringId());

            var status = writer.WriteFile(directoryPath, "deployment-process-snapshot.json", deploymentProcessSnapshot);
            result.Increment(status, "DeploymentProcess", "ReleaseSnapshot");
        }

        /// <summary>
        /// Writes the project's variable set snapshot into the release folder, then each library
        /// variable set snapshot into a folder shared by the whole project.
        /// </summary>
        private void WriteVariableSetSnapshotForRelease(Release release, string directoryPath)
        {
            log.VerboseFormat("  Writing variable set snapshots for release {0}", release.Id);

            var variableSetSnapshot = transaction.Load<VariableSet>(release.ProjectVariableSetSnapshotId);
            var projectVariableSetStatus = writer.WriteFile(directoryPath, "variable-set-snapshot.json", variableSetSnapshot);
            result.Increment(projectVariableSetStatus, "VariableSet", "ProjectReleaseSnapshot");

            // Two levels above Releases/<project>/<channel>/<version> is Releases/<project>, so
            // every channel and release of a project writes its library snapshots into that one
            // folder.
            var libraryVariableSetsPath = Path.Combine(directoryPath, "..\\..\\LibraryVariableSetSnapshots");
            foreach (var releaseLibraryVariableSetSnapshot in release.LibraryVariableSetSnapshots)
            {
                try
                {
                    // Both ids are checked before skipping, so a snapshot that is missing both is
                    // counted and logged twice.
                    var hasError = false;

                    if (string.IsNullOrEmpty(releaseLibraryVariableSetSnapshot.VariableSetSnapshotId))
                    {
                        result.Increment(ReplaceStatus.Error, "Missing VariableSetSnapshotId");
                        log.ErrorFormat("Missing variable set id in snapshot for " + release.Id);
                        hasError = true;
                    }
                    if (string.IsNullOrEmpty(releaseLibraryVariableSetSnapshot.LibraryVariableSetId))
                    {
                        result.Increment(ReplaceStatus.Error, "Missing LibraryVariableSetId");
                        log.ErrorFormat("Missing library variable set id in snapshot for " + release.Id);
                        hasError = true;
                    }
                    if (hasError)
                        continue;

                    // If either load returns null, reading Version or Name below throws, and the
                    // catch counts this snapshot as an error.
                    var variableSet = transaction.Load<VariableSet>(releaseLibraryVariableSetSnapshot.VariableSetSnapshotId);
                    var libraryVariableSet = transaction.Load<LibraryVariableSet>(releaseLibraryVariableSetSnapshot.LibraryVariableSetId);
                    var version = variableSet.Version;
                    var name = libraryVariableSet.Name;
                    // For example, library set "Common" at variable set version 3 gives
                    // "Common-variable-set-snapshot-v3.json" and
                    // "Common-libraryvariable-set-snapshot-v3.json"; releases that share a version
                    // write to the same file names.
                    var variablesFileName = name + "-variable-set-snapshot-v" + version + ".json";
                    var libraryFileName = name + "-libraryvariable-set-snapshot-v" + version + ".json";
                    var variableSetStatus = writer.WriteFile(libraryVariableSetsPath, variablesFileName, variableSet);
                    // This write's status is not counted; only the variable set file adds to the
                    // result.
                    writer.WriteFile(libraryVariableSetsPath, libraryFileName, libraryVariableSet);

                    result.Increment(variableSetStatus, "VariableSet", "LibraryReleaseSnapshot");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write VariableSetSnapshot for Release");
                    log.Error(ex, "Could not write library variableset snapshot for " + release.Id);
                }
            }
        }

        /// <summary>
        /// The writer returns one status for each document it writes, and each status is counted
        /// under the given noun.
        /// </summary>
        protected void Write(string singularNoun, IEnumerable<IId<object>> documents)
        {
            var statuses = writer.WriteDocuments(singularNoun, documents);
            foreach (var status in statuses)
            {
                result.Increment(status, singularNoun);
            }
        }

        /// <summary>
        /// Channels are streamed by project id into Channels/&lt;project&gt;, with a try/catch per
        /// channel so one failure does not stop the rest.
        /// </summary>
        protected void WriteChannels(Project project)
        {
            foreach (var channel in
            transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", project.Id).Stream())
            {
                try
                {
                    log.VerboseFormat("Writing channel {0}", channel.Id);

                    var safeProjectName = PathSegmentValidator.MakeValid(project.Name);
                    var directoryPath = Path.Combine(configuration.Directory, "Channels", safeProjectName);
                    var fileName = PathSegmentValidator.MakeValid(channel.Name + ".json");
                    var status = writer.WriteFile(directoryPath, fileName, channel);
                    result.Increment(status, "Channel");
                }
                catch (Exception ex)
                {
                    result.Increment(ReplaceStatus.Error, "Could not write Channel");
                    log.Error(ex, "Could not write channel " + channel.Id);
                }
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only script writes no file and counts nothing.
        /// </summary>
        protected void WriteScript(string directory, string filename, string script)
        {
            if (string.IsNullOrWhiteSpace(script))
                return;

            var status = writer.WriteScript(directory, filename, script);
            result.Increment(status, "Script");
        }

        /// <summary>
        /// Each tenant gets a folder named after its sanitised name, holding the tenant file and
        /// one file per set of tenant variables returned by the data source.
        /// </summary>
        private void WriteTenants(IEnumerable<Tenant> tenants)
        {
            foreach (var tenant in tenants)   
            {
                var tentantDirectoryPath = Path.Combine(configuration.Directory, "Tenants", PathSegmentValidator.MakeValid(tenant.Name));
                var tenantStatus = writer.WriteFile(tentantDirectoryPath, tenant.Name + ".json", tenant);
                result.Increment(tenantStatus, "Tenant");

                var variableSetVariables = dataSource.GetTenantVariables(tenant.Id);
                
                foreach (var tenantVariables in variableSetVariables)
                {
                    // The variables id in the file name keeps several variable documents of one
                    // tenant apart. There is no try/catch, so a failure here stops the export.
                    var tenantVariablesStatus = writer.WriteFile(tentantDirectoryPath, string.Format("{0}-variables-{1}.json", tenant.Name, tenantVariables.Id), tenantVariables);
                    result.Increment(tenantVariablesStatus, "TenantVariable");
                }
            }
        }

        void WriteCommunityActionTemplates(IEnumerable<CommunityActionTemplate> communityActionTemplates)
        {
            // All community action templates share one flat folder and are named after the
            // template.
            var directoryPath = Path.Combine(configuration.Directory, "CommunityActionTemplates");
            foreach (var communityActionTemplate in communityActionTemplates)
            {
                var status = writer.WriteFile(directoryPath, communityActionTemplate.Name + ".json", communityActionTemplate);
                result.Increment(status, "CommunitActionStepTemplate");
            }
        }

        /// <summary>
        /// Each library variable set and its variable set sit side by side in one folder; the
        /// variable set is loaded by the id stored on the library set before either file is
        /// written.
        /// </summary>
        private void WriteLibraryVariableSets(IEnumerable<LibraryVariableSet> libraryVariableSets)
        {
            var directoryPath = Path.Combine(configuration.Directory, "LibraryVariableSets");
            
            foreach (var libraryVariableSet in libraryVariableSets)
            {
                var variableSet = transaction.LoadRequired<VariableSet>(libraryVariableSet.VariableSetId);
                var libraryVariableSetStatus = writer.WriteFile(directoryPath, libraryVariableSet.Name + ".json", libraryVariableSet);
                result.Increment(libraryVariableSetStatus, "LibraryVariableSet");
                var variableSetStatus = writer.WriteFile(directoryPath, libraryVariableSet.Name + "-VariableSet.json", variableSet);
                result.Increment(variableSetStatus, "VariableSet", "Library");
            }
        }

        private void WriteActionTemplates(IEnumerable<ActionTemplate> actionTemplates)
        {
            // Action templates share one flat folder, named after the template.
            var directoryPath = Path.Combine(configuration.Directory, "ActionTemplates");

            foreach (var actionTemplate in actionTemplates)
            {
                var actionTemplateStatus = writer.WriteFile(directoryPath, actionTemplate.Name + ".json", actionTemplate);
                result.Increment(actionTemplateStatus, "ActionTemplate");
            }
        }

        /// <summary>
        /// Versions are grouped per template, one file per version. For example, template "Notify"
        /// at version 2 gives ActionTemplateVersions/Notify/2.json.
        /// </summary>
        private void WriteActionTemplateVersions(IEnumerable<ActionTemplateVersion> actionTemplateVersions)
        {
            foreach (var actionTemplateVersion in actionTemplateVersions)
            {
                var actionTemplateName = PathSegmentValidator.MakeValid(actionTemplateVersion.Name);
                var directoryPath = Path.Combine(configuration.Directory, "ActionTemplateVersions", actionTemplateName);
                var fileName = string.Format("{0}", actionTemplateVersion.Version);
                var actionTemplateVersionStatus = writer.WriteFile(directoryPath, fileName + ".json", actionTemplateVersion);
                result.Increment(actionTemplateVersionStatus, "ActionTemplateVersion");
            }
        }

        private void CopyActivityLogs()
        {
            // With the first constructor, octopusPaths is null, so the log folder stored in the
            // database is used; that is also the case when the path has no task log folder.
            if (configuration.IncludeTaskLogs)
            {
                // The instance's own task log folder, when known, is where the logs are.
                var logsDirectory = octopusPaths?.TaskLogDirectory ?? transaction.LoadRequired<ActivityLogStorageConfiguration>(ActivityLogStorageConfiguration.SingletonId).LogsDirectory;
                writer.CopyLogsDirectory(logsDirectory);
            }
        }

        private void WriteCertificateConfig()
        {
            // The list is materialised so that the emptiness check and the loop do not query
            // twice; an empty result writes nothing and logs nothing.
            var certificateConfiguration = dataSource.GetCertificateConfiguration().ToList();

            if (!certificateConfiguration.Any())
                return;

            log.Verbose("Writing Certificate Configuration");
            foreach (var certificate in certificateConfiguration)
            {
                // One file per certificate in the shared Configuration folder, named by id.
                var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), certificate.Id + ".json", certificate);
                result.Increment(status, "CertificateConfiguration");
            }
        }

        private void WriteLicenseConfig()
        {
            // A null license writes no file and counts nothing, and the same holds for the SMTP,
            // features, server and web portal configuration writers.
            var license = dataSource.GetLicense();

            if (license == null)
                return;

            log.Verbose("Writing license");
            var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), "license.json", license);
            result.Increment(status, "License");
        }

        private void WriteSmtpConfig()
        {
            var smtpConfig = dataSource.GetSmtpConfiguration();

            if (smtpConfig == null)
                return;

            log.Verbose("Writing smtp config");
            var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), "smtp.json", smtpConfig);
            result.Increment(status, "SmtpConfiguration");
        }

        private void WriteApiKeys(IEnumerable<ApiKey> documents)
        {
            // Keys are written one file each under their id, so two keys cannot overwrite each
            // other.
            var directoryPath = Path.Combine(configuration.Directory, "ApiKeys");
            foreach (var apiKey in documents)
            {
                var fileName = apiKey.Id + ".json";
                var status = writer.WriteFile(directoryPath, fileName, apiKey);
                result.Increment(status, "ApiKey");
            }
        }

        private void WriteFeaturesConfig()
        {
            // This singleton, like the server and web portal ones below, is loaded by its fixed id
            // directly from the transaction, so a partial export includes it as well.
            var features = transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);

            if (features == null)
                return;

            log.Verbose("Writing features config");
            var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), "features.json", features);
            result.Increment(status, "FeaturesConfiguration");
        }

        private void WriteServerConfig()
        {
            var server = transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId);

            if (server == null)
                return;

            log.Verbose("Writing server config");
            var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), "server.json", server);
            result.Increment(status, "ServerConfiguration");
        }

        private void WriteWebConfig()
        {
            var webPortal = transaction.Load<WebPortalConfiguration>(WebPortalConfiguration.SingletonId);

            if (webPortal == null)
                return;

            log.Verbose("Writing web portal config");
            var status = writer.WriteFile(Path.Combine(configuration.Directory, "Configuration"), "webportal.json", webPortal);
            result.Increment(status, "WebPortalConfiguration");
        }

        private void WriteExtensionsConfig()
        {
            // Each extension configuration gets its own file and its own counter, formed from its
            // name; for example, an extension named "Jira" is written as Jira.json and counted
            // under "JiraConfiguration".
            var extensionConfigurations = transaction.Query<ExtensionConfiguration>().ToList();

            foreach (var ec in extensionConfigurations)
            {
                log.Verbose($"Writing {ec.Name} config");
                var status = writer.WriteFile(Path.Combine(configuration.Directory, "ExtensionConfigurations"), $"{ec.Name}.json", ec);
                result.Increment(status, $"{ec.Name}Configuration");
            }
        }

        /// <summary>
        /// The blank line sets the summary apart from the log lines before it; the parameter
        /// shadows the field, but Export passes that same field in.
        /// </summary>
        private void ReportStatistics(ExportResult result, string title)
        {
            log.Info("");
            log.Info(title);
            log.Info(result.ToStringRecursive(0, 3, 3));
        }
    }
}
