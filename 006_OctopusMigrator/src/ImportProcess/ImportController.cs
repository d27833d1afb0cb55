/*
 * Copies documents, attachments, script files and task logs from an exported backup into a
 * destination database, keeping a map from each source Id to the Id it gets at the destination.
 * Import runs two transactions in turn: the first fills an IdentityMap with what the destination
 * already holds, then matches every backup document against it. Still in that transaction, it
 * translates compound Ids, converts documents, writes attachments and patches step scripts, then
 * commits, refuses or rolls back according to the configured commit behaviour. The second
 * transaction reuses the same identity map to bring in raw task logs. Each stage runs through
 * ExecuteWithTimer, which adds its time to the shared ImportResult, and that result is logged at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Data.Model;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Extensions;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.WebPortal;
using Octopus.Diagnostics;
using Octopus.Migrator.DocumentImporters;
using Octopus.Migrator.ExportProcess;
using Octopus.Migrator.Pipeline;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Core.Validation;
using Octopus.Core.Versioning;
using Octopus.Variables.Special;
using Feed = Octopus.Core.Model.Feeds.Feed;
using ProjectGroup = Octopus.Core.Model.Projects.ProjectGroup;
using Release = Octopus.Core.Model.Projects.Release;
using Team = Octopus.Core.Model.Users.Team;
using User = Octopus.Core.Model.Users.User;
using License = Octopus.Core.Model.Installation.License;
using SmtpConfiguration = Octopus.Core.Model.Smtp.SmtpConfiguration;
using Invitation = Octopus.Core.Model.Users.Invitation;
using Machine = Octopus.Core.Model.Machines.Machine;
using PropertyValue = Octopus.Variables.PropertyValue;

namespace Octopus.Migrator.ImportProcess
{
    /// <summary>
    /// Holds the settings, stores and importer table shared by both transactions; nothing here is
    /// per-import except what lives in each ImportContext.
    /// </summary>
    public class ImportController
    {
        private readonly ImporterConfiguration configuration;
        private readonly IRelationalStore destinationStore;
        private readonly IAttachmentStore attachmentStore;
        /// <summary>
        /// Keyed by document CLR type; a type with no entry is skipped in every stage, both when
        /// reading the destination and when reading the backup.
        /// </summary>
        private readonly IDictionary<Type,IImporter> importers;
        private readonly ILoggingConfiguration loggingConfiguration;
        private readonly ServerMetadata exportServerMetadata;
        /// <summary>
        /// Ranks importers; a lower rank is identified and converted before a higher one.
        /// </summary>
        private readonly ImportOrder importOrder;
        /// <summary>
        /// Defaults to the Octopus logger; the longer constructor replaces it with the supplied
        /// system log.
        /// </summary>
        readonly ILog log = Log.Octopus();

        public ImportController(ImporterConfiguration configuration, IRelationalStore destinationStore, IAttachmentStore attachmentStore, ILoggingConfiguration loggingConfiguration, ServerMetadata exportServerMetadata)
        {
            this.configuration = configuration;
            this.destinationStore = destinationStore;
            this.attachmentStore = attachmentStore;
            this.importers = configuration.Importers;
            this.importOrder = configuration.ImportOrder;
            this.loggingConfiguration = loggingConfiguration;
            this.exportServerMetadata = exportServerMetadata;
        }

        /// <summary>
        /// Writes into the same database as the raw store, through a document store opened on its
        /// connection string with the program's document mappings.
        /// </summary>
        public ImportController(ImporterConfiguration configuration, Core.RelationalStorage.IRawRelationalStore destinationStore, IAttachmentStore attachmentStore, ILoggingConfiguration loggingConfiguration, ServerMetadata exportServerMetadata, Core.Configuration.IOctopusPaths octopusPaths, IRawEventStore eventStore, ISystemLog systemLog, Core.Persistence.IOctopusKeyAllocator keyAllocator)
            : this(configuration, ExportController.OpenDocumentStore(destinationStore), attachmentStore, loggingConfiguration, exportServerMetadata)
        {
            // Set after the chained constructor has run, so it replaces the default logger for all
            // later calls.
            log = systemLog;
        }

        /// <summary>
        /// Task logs are imported only after the document transaction has finished, because they
        /// need the identity map that stage built. If the document stage throws, for example on
        /// errors under plain Commit, no task logs are imported and nothing is returned.
        /// </summary>
        public ImportResult Import(IImportedDocumentSource backup)
        {
            LogConfiguredSettings();
            var writeDocumentsContext = ImportDocuments(backup);
            var taskLogContext =  ImportTaskLogs(backup, writeDocumentsContext.IdentityMap);
            // The returned result merges both stages, so its counts and durations cover documents
            // and logs together.
            var result = writeDocumentsContext.Result.Combine(taskLogContext.Result);
            LogResults(result);
            return result;

        }

        private ImportContext ImportDocuments(IImportedDocumentSource backup)
        {
            // Every step below shares this one transaction; disposing it without a commit (dry
            // run, refused commit or an exception) leaves the destination untouched.
            using (var transaction = destinationStore.BeginTransaction())
            {
                var ctx = new ImportContext(configuration, transaction, backup, new IdentityMap(transaction), exportServerMetadata);
                // Runs first so that source documents can be matched to documents already in the
                // destination rather than always being given new Ids.
                ExecuteWithTimer(ctx, "Add destination documents to identity map", AddDestinationDocumentsToIdentityMap);

                ExecuteWithTimer(ctx, "Match source documents to destination documents or new Ids", IdentifySourceDocuments);

                // With OnlyLogs only the identity steps run, so task logs can still be remapped
                // while no other document, attachment or script is written.
                if (configuration.RawLogImportBehaviour != RawLogImportBehaviour.OnlyLogs)
                {
                    ExecuteWithTimer(ctx, "Identify attachments", IdentifyAttachments);

                    // Must follow identification, because compound Ids are derived from Ids
                    // already placed in the map.
                    ExecuteWithTimer(ctx, "Translate compound IDs", TranslateCompoundIds);

                    ExecuteWithTimer(ctx, "Convert documents", ConvertDocuments);

                    // Relies on the attachment keys recorded by IdentifyAttachments; without that
                    // step every attachment would look unmatched and be skipped.
                    ExecuteWithTimer(ctx, "Import attachments", ImportAttachments);

                    // Runs after conversion so the deployment processes it loads from the
                    // transaction already hold the imported steps and actions.
                    ExecuteWithTimer(ctx, "Import script files", ImportScripts);
                }
                var hasErrors = LogErrors(ctx.Result);
                // The audit event is written inside the same transaction, so it is kept only when
                // CommitOperation commits.
                AddAuditEvent(ctx, transaction, "documents");
                CommitOperation(hasErrors, ctx, transaction);
                return ctx;
            }
        }

        /// <summary>
        /// Uses a second transaction, so a failure here cannot undo documents already committed by
        /// the first.
        /// </summary>
        private ImportContext ImportTaskLogs(IImportedDocumentSource backup, IIdentityMap serverTasksIdentityMap)
        {
            using (var transaction = destinationStore.BeginTransaction())
            {
                var ctx = new ImportContext(configuration, transaction, backup, serverTasksIdentityMap, exportServerMetadata);
                // Logs are skipped when not requested, when NoLogs is set, or on a dry run; in a
                // dry run the task-log transaction is therefore never committed.
                if (configuration.IncludeTaskLogs && configuration.RawLogImportBehaviour != RawLogImportBehaviour.NoLogs && configuration.CommitBehavior != ImportCommitBehavior.Rollback)
                {
                    ExecuteWithTimer(ctx, "Import Raw Task logs", new TaskLogImporter().Import);
                    LogErrors(ctx.Result);
                    AddAuditEvent(ctx, transaction, "task logs");
                    transaction.Commit();

                }
                // Set even when the block above was skipped and nothing was written, so this flag
                // alone does not show that logs were imported.
                ctx.Result.Committed = true;
                return ctx;
            }
        }

        void LogResults(ImportResult result)
        {
            ReportHeading("Import Results");
            log.Info(Environment.NewLine + result.ToStringRecursive());
            // Duration is the sum of all timed steps; for example 90 seconds is printed as
            // 00:01:30s.
            log.InfoFormat("Import took {0}s", result.Duration.ToString(@"hh\:mm\:ss"));

            ReportHeading("Detailed logging");
            log.InfoFormat("Please look in the Octopus logs directory {0} for detailed logging information", loggingConfiguration.LogsDirectory);
        }

        /// <summary>
        /// Returns whether any error was counted, which CommitOperation uses to choose its branch;
        /// the count is printed with group separators and the wording follows it, such as "1 error
        /// was" or "1,500 errors were".
        /// </summary>
        bool LogErrors(ImportResult result)
        {
            var hasErrors = result.CountOf(ReplaceStatus.Error) > 0;
            if (hasErrors)
            {
                var count = result.CountOf(ReplaceStatus.Error);
                log.ErrorFormat("{0:n0} {1} encountered", count, count > 1 ? "errors were" : "error was");
                foreach(var error in result.Errors)
                    log.Error("  " + error);
            }
            return hasErrors;
        }

        /// <summary>
        /// Every stage goes through here, so the result's Duration grows by each step's elapsed
        /// time; an exception from work skips both the log line and the addition.
        /// </summary>
        void ExecuteWithTimer(ImportContext ctx, string name, Action<ImportContext> work)
        {
            var sw = Stopwatch.StartNew();
            ReportHeading(name);
            work(ctx);
            sw.Stop();
            log.InfoFormat("Step took {0}s", sw.Elapsed.ToString(@"hh\:mm\:ss"));
            ctx.Result.Duration += sw.Elapsed;
        }

        /// <summary>
        /// Chooses among three outcomes: commit regardless of errors, commit only when there are
        /// none, or any other setting, which leaves the transaction uncommitted so that disposal
        /// rolls it back.
        /// </summary>
        void CommitOperation(bool hasErrors, ImportContext context, IRelationalTransaction transaction)
        {
            // In this branch the transaction is committed even with errors, and the stored
            // explanations are printed afterwards at error level so they stand out.
            if (configuration.CommitBehavior == ImportCommitBehavior.CommitDespiteValidationErrors)
            {
                ReportHeading(hasErrors ? "Document import complete, committing transaction despite errors" : "Document Import complete, committing transaction");
                transaction.Commit();
                context.Result.Committed = true;

                if (hasErrors)
                {
                    log.Warn("");
                    log.Warn("The transaction was committed despite these errors.");
                    log.Warn("This may result in problems later.");
                    log.Warn("Please address each of the errors listed.");
                }

                if (context.Result.Explanations.Any())
                {
                    log.Error(Environment.NewLine);
                    log.Error("Notes");
                    log.Error("-----");
                    log.Error(Environment.NewLine);
                    foreach (var msg in context.Result.Explanations)
                    {
                        log.Error(Environment.NewLine);
                        log.Error("  " + msg);
                    }
                    log.Error(Environment.NewLine);
                }

            }
            else if (configuration.CommitBehavior == ImportCommitBehavior.Commit)
            {
                // Throwing here leaves the transaction uncommitted, and the using block in
                // ImportDocuments rolls it back as it unwinds.
                if (hasErrors)
                {
                    log.Error("The transaction will be rolled back");
                    context.Result.Committed = false;
                    throw new ControlledFailureException( $"{context.Result.CountOf(ReplaceStatus.Error):n0} errors were encountered");
                }

                ReportHeading("Document Import complete, committing transaction");
                transaction.Commit();
                context.Result.Committed = true;
            }
            else
            {
                // Dry run: the counts already logged describe what would change, and nothing is
                // committed.
                ReportHeading(hasErrors ? "Import would result in the following changes (if forced)" : "Import will result in the following changes if dry-run was not selected");
                context.Result.Committed = false;
            }
        }

        /// <summary>
        /// Records who ran the import and the textual summary of its result; the event Id comes
        /// from the same transaction, so it is allocated and saved together with the imported data.
        /// </summary>
        static void AddAuditEvent(ImportContext context, IRelationalTransaction transaction, string importType)
        {
            var auditMessage = Event.Build(EventCategory.FeatureToggleFirstUse)
                .Append($"Imported {importType} using Octopus migration tools")
                .WithUsername(Environment.UserName)
                .Build(transaction.AllocateId(typeof(Event)));
            auditMessage.Details = context.Result.ToString();
            transaction.Insert(auditMessage);
        }

        /// <summary>
        /// Only logs settings that change the import's behaviour; the defaults produce no lines
        /// apart from the version.
        /// </summary>
        void LogConfiguredSettings()
        {
            log.Info("Migrator assembly version " + typeof(ImportResult).Assembly.GetInformationalVersion());

            if (configuration.CommitBehavior == ImportCommitBehavior.Rollback)
            {
                log.Info("Performing a dry run (changes will not be committed)");
            }

            if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.NoLogs)
            {
                log.Info("Skipping task log import");
            }

            if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.OnlyLogs)
            {
                log.Info("Importing just task logs");
            }


            // DateTimeOffset.MinValue marks that no age limit was given, so the line appears only
            // when an earlier cut-off was configured.
            if (configuration.Oldest > DateTimeOffset.MinValue)
            {
                log.Info("Maxage parameter restricts history to anything after " + configuration.Oldest);
            }
        }

        /// <summary>
        /// Ids with these prefixes embed another document's Id, so the map rewrites them after the
        /// ordinary identities are known.
        /// </summary>
        static void TranslateCompoundIds(ImportContext context)
        {
            context.IdentityMap.TranslateId("variableset-");
            context.IdentityMap.TranslateId("deploymentprocess-");
            context.IdentityMap.TranslateId("DashboardConfiguration-");
        }

        void ReportHeading(string heading)
        {
            log.Info("");
            log.Info(heading);
        }

        /// <summary>
        /// Loads every destination document of each importable type into the identity map and
        /// reports how many were added. Under OnlyLogs only server tasks are loaded, since no other
        /// type will be written.
        /// </summary>
        void AddDestinationDocumentsToIdentityMap(ImportContext context)
        {
            var count = 0;

            if (configuration.RawLogImportBehaviour != RawLogImportBehaviour.OnlyLogs)
            {
                count += AddTable<Account>(context);
                count += AddTable<ActionTemplate>(context);
                count += AddTable<ApiKey>(context);
                count += AddTable<Artifact>(context);
                count += AddTable<Channel>(context);
                count += AddTable<CommunityActionTemplate>(context);
                count += AddTable<ActionTemplateVersion>(context);
                // Singleton documents are loaded by fixed Id through AddOne, which counts zero
                // when the document is missing.
                count += AddOne(context, context.Transaction.Load<License>("license"));
                count += AddOne(context, context.Transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId));
                count += AddOne(context, context.Transaction.Load<CertificateConfiguration>(CertificateConfiguration.GlobalId));
                count += AddOne(context, context.Transaction.Load<CertificateConfiguration>(Octopus.Core.Model.Security.Certificate.AzureId));
                count += AddOne(context, context.Transaction.Load<FeaturesConfiguration>(FeaturesConfiguration.SingletonId));
                count += AddOne(context, context.Transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId));
                count += AddOne(context, context.Transaction.Load<WebPortalConfiguration>(WebPortalConfiguration.SingletonId));
                count += AddTable<ExtensionConfiguration>(context);
                count += AddTable<DashboardConfiguration>(context);
                count += AddTable<DeploymentEnvironment>(context);
                count += AddTable<DeploymentProcess>(context);
                count += AddTable<Feed>(context);
                count += AddTable<Interruption>(context);
                count += AddTable<Invitation>(context);
                count += AddTable<LibraryVariableSet>(context);
                count += AddTable<Lifecycle>(context);
                count += AddTable<MachinePolicy>(context);
                count += AddTable<Machine>(context);
                count += AddTable<IndexedPackage>(context);
                count += AddTable<CalvaDorNode>(context);
                count += AddTable<Project>(context);
                count += AddTable<ProjectTrigger>(context);
                count += AddTable<ProjectGroup>(context);
                count += AddTable<Release>(context);
                count += AddTable<Team>(context);
                count += AddTable<User>(context);
                count += AddTable<Core.Model.Users.UserRole>(context);
                count += AddTable<Subscription>(context);
                count += AddTable<VariableSet>(context);
                count += AddTable<Core.Model.Events.Event>(context);
                count += AddTable<Deployment>(context);
                count += AddTable<Core.Model.Tenants.Tenant>(context);
                count += AddTable<TagSet>(context);
                count += AddTable<TenantVariable>(context);
            }
            count += AddTable<ServerTask>(context);

            log.Info(count == 0 ? "  No destination documents found" : "  " + count + " destination documents added");
        }

        /// <summary>
        /// Streams every row of T from the destination through the pipeline, hands each one to the
        /// identity map, and counts only the rows for which the map returned an identity.
        /// </summary>
        int AddTable<T>(ImportContext context) where T: class, IId<object>
        {
            // Types without an importer contribute nothing, and their rows are never read.
            if (!importers.TryGetValue(typeof(T), out var importer))
            {
                log.TraceFormat("  Skipped destination type " + typeof(T).Name);
                return 0;
            }
            var importerForT = importer as IImporter<T>;
            var result = 0;
            var cts = new CancellationTokenSource();

            foreach (var identity in Pipeline.Pipeline.Start(context.Transaction.Query<T>().Stream(), 4, cts.Token).Then(item => context.IdentityMap.AddDestinationDocument(importerForT, item), 4).Where(identity=>identity != null))
            {
                log.Verbose("  " + identity);
                result++;
            }
            return result;
        }

        /// <summary>
        /// Single-document form of AddTable: returns 1 when the map accepts the item and 0 when it
        /// is null, has no importer, or is declined.
        /// </summary>
        int AddOne<T>(ImportContext context, T item) where T: class, IId
        {
            if (item == null)
                return 0;

            if (!importers.TryGetValue(typeof(T), out var importer))
            {
                log.TraceFormat("  Skipped destination type " + typeof(T).Name);
                return 0;
            }
            var importerForT = importer as IImporter<T>;

            return context.IdentityMap.AddDestinationDocument(importerForT, item) == null ? 0 : 1;
        }

        /// <summary>
        /// Matches each backup document to an identity. Order-0 importers are handled as their
        /// documents are read, and the rest are kept in buckets keyed by order and handled
        /// afterwards in ascending order. For example, documents with orders 0, 2 and 1 are handled
        /// as 0 during the read, then 1, then 2, so every lower order is matched before any higher
        /// one.
        /// </summary>
        void IdentifySourceDocuments(ImportContext context)
        {
            var possibleAncestors = new Dictionary<int, List<dynamic>>();

            foreach (var document in context.Backup.ReadDocuments())
            {
                // Under OnlyLogs only server task documents take part, matching what
                // AddDestinationDocumentsToIdentityMap loaded.
                if(configuration.RawLogImportBehaviour == RawLogImportBehaviour.OnlyLogs && document.DocumentType != typeof(ServerTask))
                {
                    continue;
                }
                if (importers.TryGetValue(document.DocumentType, out var importer))
                {
                    var order = importOrder.For(importer);
                    if (order == 0)
                    {
                        AddToContext(context, importer, document);
                    }
                    else
                    {
                        if (!possibleAncestors.ContainsKey(order))
                        {
                            possibleAncestors[order] = new List<dynamic>();
                        }
                        // Within a bucket, documents stay in the order the backup returned them.
                        possibleAncestors[order].Add(new{document, importer});
                    }
                }
            }

            // Sorting the keys is required because a Dictionary does not promise to enumerate keys
            // in insertion or numeric order.
            foreach (var possibleAncestor in possibleAncestors.Keys.OrderBy(i => i))
            {
                foreach (var pa in possibleAncestors[possibleAncestor])
                {
                    AddToContext(context, pa.importer, pa.document);
                }
            }
        }

        /// <summary>
        /// Only documents that pass the importer's filter are placed in the identity map; a
        /// controlled failure becomes a recorded error and the loop goes on, while any other
        /// exception escapes and ends the import.
        /// </summary>
        void AddToContext(ImportContext context, IImporter importer, ImportedDocument document)
        {
            try
            {
                log.TraceFormat("  Identifying {0} {1}", document.SourceId, document.Name);
                if (importer.Filter(document, context))
                {
                    context.IdentityMap.MatchImportedDocument(context, importer, document, GetAllocator(context, document));
                }
            }
            catch (ControlledFailureException e)
            {
                log.WarnFormat("  {0}", e.Message);
                context.Result.AddError(e.Message);
            }
        }

        /// <summary>
        /// Returns a factory instead of an Id, so an Id is produced only when the identity map
        /// actually needs a new one. The checks are made in order: custom-Id types keep their
        /// source Id even in a dry run; a dry run gets a 12-character throwaway string so no key is
        /// taken from the transaction's allocator; OnlyLogs yields null; otherwise the transaction
        /// allocates a real Id for the type.
        /// </summary>
        Func<string> GetAllocator(ImportContext context, ImportedDocument doc)
        {
            // If this is a type that has an immutable ID, then always use it
            if (typeof(IHaveCustomId).IsAssignableFrom(doc.DocumentType)) return () => doc.SourceId;
            if (configuration.CommitBehavior == ImportCommitBehavior.Rollback) return () => Guid.NewGuid().ToString().Substring(23, 12);
            if (configuration.RawLogImportBehaviour == RawLogImportBehaviour.OnlyLogs) return () => null;
            return () => context.Transaction.AllocateId(doc.DocumentType);
        }

        /// <summary>
        /// Builds the destination key for each attachment. A key of exactly three '/'-separated
        /// parts whose first part is "attachments", such as "attachments/X/Y", has its middle part
        /// X replaced by that Id's mapping. Any other key is mapped to itself.
        /// </summary>
        void IdentifyAttachments(ImportContext context)
        {
            foreach (var attachment in context.Backup.ReadAttachments())
            {
                var key = attachment.Key;

                var splitKey = key.Split('/');

                if (splitKey.Length == 3 && splitKey[0] == "attachments")
                {
                    key = context.IdentityMap.RemapOptional(splitKey[1]);
                }
                
                log.VerboseFormat("  Mapped attachment key '{0}' to '{1}'", attachment.Key, key);
                // Stored under the original key, which ImportAttachments later looks up through
                // RemapOptional.
                context.IdentityMap.MapAttachment(attachment.Key, typeof(AttachmentReference), key);
            }
        }

        /// <summary>
        /// Reads the backup again, drops documents with no importer, and converts them in import
        /// order. OrderBy is a stable sort, so documents of equal order keep the backup's order.
        /// </summary>
        void ConvertDocuments(ImportContext context)
        {
            foreach (var item in context.Backup.ReadDocuments()
                .Select(document => new{document, importer = GetImporter(document)})
                .Where(a => a.importer != null)
                .OrderBy(a => importOrder.For(a.importer))
                .Select(a => new{Document = a.document, Importer = a.importer}))
            {
                var document = item.Document;
                try
                {
                    log.VerboseFormat("  Converting " + document.DocumentType.Name + " " + document.SourceId);
                    // Uses the same filter as identification, so a document filtered out there is
                    // also not converted here.
                    if (!item.Importer.Filter(document, context))
                    {
                        log.TraceFormat("  Filtered out " + document.SourceId);
                    }
                    else
                    {
                        item.Importer.Import(document, context);
                    }
                }
                catch (ControlledFailureException e)
                {
                    log.ErrorFormat("  Error importing {0} '{1}' ({2}):", document.DocumentType.Name, document.Name, document.SourceId);
                    log.ErrorFormat("  " + e.Message);
                    // A controlled failure is counted as an error with its message, and conversion
                    // goes on with the next document; CommitOperation later decides what the
                    // errors mean.
                    context.Result.Increment(ReplaceStatus.Error, e.Message);
                }
                catch (Exception e)
                {
                    log.ErrorFormat(e, "  An unexpected error occurred when processing document with source ID '{0}': {1}", document.SourceId, e.Message);
                    log.Info("  The document content was: " + document.Json);
                    // Any other exception is logged along with the document's JSON and rethrown,
                    // which ends the import and rolls back the document transaction.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null for types without an importer, which ConvertDocuments relies on to drop
        /// them.
        /// </summary>
        IImporter GetImporter(ImportedDocument document)
        {
            importers.TryGetValue(document.DocumentType, out IImporter result);
            return result;
        }
        void ImportScripts(ImportContext context)
        {
            foreach (var scriptFile in context.Backup.GetScriptFiles())
            {
                ImportScript(context, scriptFile);
            }
        }

        /// <summary>
        /// Places one exported script file on its action. The file name is read as "{project} -
        /// {step} - {action} - {script name}"; for example "Web - Deploy - Run - Script.ps1"
        /// resolves project "Web", step "Deploy", action "Run" and the file "Script.ps1". Any
        /// lookup that fails is counted as an error, and the file is skipped.
        /// </summary>
        void ImportScript(ImportContext context, string scriptFile)
        {
            if (scriptFile == null) return;

            var scriptFilePath = Path.GetFileName(scriptFile);
            log.InfoFormat("  Examining script file " + scriptFile);
            var scriptFileContents = context.Backup.ReadAllText(scriptFile);

            // Project names pass through PathSegmentValidator.MakeValid before comparison, since
            // the file name holds the path-safe form of the name.
            var project = context.IdentityMap.Identities.FirstOrDefault(i => i.DocumentType == typeof(Project) && scriptFilePath.StartsWith(PathSegmentValidator.MakeValid(i.Name) + " - "));
            if (project == null)
            {
                log.Error("Did not find project for " + scriptFile);
                context.Result.Increment(ReplaceStatus.Error);
                return;
            }
            log.InfoFormat("    {0}", project);

            // The deployment process source Id is built from the project's source Id with this
            // prefix and matched without regard to case.
            var deploymentProcessSourceId = "deploymentprocess-" + project.SourceId;
            log.InfoFormat("    {0}", deploymentProcessSourceId);
            var deploymentProcessIdentity = context.IdentityMap.Identities.FirstOrDefault(i => i.DocumentType == typeof(DeploymentProcess) && string.Equals(i.SourceId, deploymentProcessSourceId, StringComparison.OrdinalIgnoreCase));
            if (deploymentProcessIdentity == null)
            {
                log.Error("Did not find deployment process '" + deploymentProcessSourceId + "' for " + scriptFile);
                context.Result.Increment(ReplaceStatus.Error);
                return;
            }
            log.TraceFormat("     {0}", deploymentProcessIdentity);

            // Loaded within the current transaction, so it reflects documents converted earlier in
            // this import.
            var deploymentProcess = context.Transaction.LoadRequired<DeploymentProcess>(deploymentProcessIdentity.DestinationId);
            // Find a step where the script file name matches "{STEPNAME} - {COMMANDNAME}""
            var pathRemainder = scriptFilePath.Substring(project.Name.Length + " - ".Length);

            // When several step names are prefixes of the remainder, such as "Deploy" and "Deploy
            // - Web", the longest wins. First throws if no step matches.
            var step = deploymentProcess.Steps.Where(d => pathRemainder.StartsWith(d.Name + " - ")).OrderByDescending(d => d.Name.Length).First();
            log.TraceFormat("      {0} {1}", step.Name, step.Id);
            var pathRemainder2 = pathRemainder.Substring(step.Name.Length + " - ".Length);

            // Same longest-prefix rule as for steps, applied to the action names of the chosen
            // step.
            var action = step.Actions.Where(a => pathRemainder2.StartsWith(a.Name + " - ")).OrderByDescending(d => d.Name.Length).First();

            log.TraceFormat("        {0} {1}", action.Name, action.Id);
            UpdateScriptsForAction(context, deploymentProcess, action, pathRemainder2, scriptFileContents);
        }

        /// <summary>
        /// A file whose base name is "Script" (any case) replaces the action's script body and
        /// syntax. Any other name is stored as a custom script property under the prefix plus its
        /// full file name. An unrecognised extension, or a Skip existing-document setting, leaves
        /// the action unchanged.
        /// </summary>
        void UpdateScriptsForAction(ImportContext context, DeploymentProcess deploymentProcess, DeploymentAction action, string scriptFile, string scriptFileContents)
        {
            var scriptFileNameWithExtension = scriptFile.Substring(action.Name.Length + " - ".Length);
            var scriptFileNameWithoutExtension = Path.GetFileNameWithoutExtension(scriptFileNameWithExtension);

            var scriptSyntax = ScriptSyntaxMeta.FromExtension(Path.GetExtension(scriptFileNameWithExtension));
            if (scriptSyntax == null)
            {
                log.WarnFormat("      Skipped file {0}, did not recognize extension", scriptFileNameWithExtension);
                return;
            }

            if (context.ExistingDocumentAction == ExistingDocumentAction.Skip)
            {
                log.InfoFormat("     {0} skipped because no overwrites selected", scriptFile);
                return;
            }

            if (string.Equals(scriptFileNameWithoutExtension, "Script", StringComparison.InvariantCultureIgnoreCase))
            {
                UpdatePropertyValue(SpecialVariables.Action.Script.ScriptBody, scriptFileContents, context, action, deploymentProcess);
                UpdatePropertyValue(SpecialVariables.Action.Script.Syntax, scriptSyntax.Name, context, action, deploymentProcess);
            }
            else
            {
                var scriptName = SpecialVariables.Action.CustomScripts.Prefix + scriptFileNameWithExtension;
                UpdatePropertyValue(scriptName, scriptFileContents, context, action, deploymentProcess);

                // Removes the same custom script under every other known syntax's extension; for
                // example, importing "PreDeploy.ps1" deletes the prefix plus "PreDeploy." followed
                // by each other syntax's extension, leaving one language per script name.
                var aliases = ScriptSyntaxMeta.All.Except(new[] { scriptSyntax }).Select(m => SpecialVariables.Action.CustomScripts.Prefix + scriptFileNameWithoutExtension + "." + m.Extension);
                foreach (var key in aliases)
                {
                    RemovePropertyValue(key, context, action, deploymentProcess);
                }
            }
        }

        /// <summary>
        /// Has three outcomes, each counted under the property key: equal content is left alone,
        /// differing content is replaced, and a missing key is added. Only the last two write the
        /// whole deployment process back to the transaction.
        /// </summary>
        void UpdatePropertyValue(string key, string newContent, ImportContext context, DeploymentAction action, DeploymentProcess deploymentProcess)
        {
            if (action.Properties.TryGetValue(key, out var existingProperty))
            {
                var oldContent = existingProperty.Value;

                if (newContent == oldContent)
                {
                    log.InfoFormat("    Skipping '{0}' on \"{1}\"", key, action.Name);
                    context.Result.Increment(ReplaceStatus.PropertyUnchanged, key);
                }
                else
                {
                    log.WarnFormat("    Updating '{0}' on \"{1}\"", key, action.Name);
                    action.Properties[key] = new PropertyValue(newContent);
                    context.Transaction.Update(deploymentProcess);
                    context.Result.Increment(ReplaceStatus.PropertyUpdated, key);
                }
            }
            else
            {
                log.WarnFormat("    Creating '{0}' on \"{1}\"", key, action.Name);
                action.Properties[key] = new PropertyValue(newContent);
                context.Transaction.Update(deploymentProcess);
                context.Result.Increment(ReplaceStatus.PropertyAdded, key);
            }
        }

        /// <summary>
        /// Does nothing when the key is absent, so removing a name that was never set causes no
        /// write and no count.
        /// </summary>
        void RemovePropertyValue(string key, ImportContext context, DeploymentAction action, DeploymentProcess deploymentProcess)
        {
            if (action.Properties.TryGetValue(key, out _))
            {
                log.WarnFormat("    Deleting {0}", key);
                action.Properties.Remove(key);
                context.Transaction.Update(deploymentProcess);
                context.Result.Increment(ReplaceStatus.PropertyDeleted);
            }
        }

        /// <summary>
        /// Writes each backup attachment to the attachment store under its remapped key. Unmapped
        /// keys are counted as SkippedIncomplete. Existing entries under Skip, and every entry in a
        /// dry run, are passed over uncounted. Otherwise the status returned by Put is counted.
        /// </summary>
        void ImportAttachments(ImportContext context)
        {

            foreach (var attachment in context.Backup.ReadAttachments())
            {
                var destinationKey = context.IdentityMap.RemapOptional(attachment.Key);
                if (destinationKey == null)
                {
                    log.WarnFormat("  Skipped " + attachment.Key + " no matching Artifact found in database");
                    context.Result.Increment(ReplaceStatus.SkippedIncomplete, "Attachment");
                    continue;
                }

                using (var stream = new MemoryStream(attachment.Bytes))
                {
                    // The existence check applies only under Skip; with other settings an existing
                    // entry is overwritten by Put.
                    if (attachmentStore.Exists(destinationKey) && context.ExistingDocumentAction == ExistingDocumentAction.Skip)
                    {
                        log.InfoFormat("     {0} skipped because no overwrites selected", attachment.Key);
                        continue;
                    }

                    // The attachment store is written outside the database transaction, so a dry
                    // run must skip it here; a rollback would not undo it.
                    if (context.ImportCommitBehavior == ImportCommitBehavior.Rollback)
                    {
                        log.InfoFormat("     {0} skipped because dry-run selected", attachment.Key);
                        continue;
                    }
                    var result = attachmentStore.Put(destinationKey, stream);

                    log.VerboseFormat("  " + result + " " + attachment.Key + " in attachment storage as " + destinationKey);
                    context.Result.Increment(result, "Attachment");
                }
            }
        }
    }
}
