/*
 * Maps the process execution graph and the execution records around it onto an Entity Framework
 * Core model in the Executions schema. The constructor requires master key encryption in the
 * options and uses it to build one lazily created Newtonsoft.Json settings object. OnModelCreating
 * hands that settings object to the JSON mappings, so complex properties are stored as JSON text
 * through one set of converters. ConfigureConventions sets type-wide conversions first, and
 * OnModelCreating then adds per-entity auto-includes, owned types, code-assigned keys and
 * row-version concurrency tokens. It ends by adding process execution id shadow properties,
 * turning cascading deletes into client-side cascades and applying master key configuration, in
 * that order.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Serialization.Json;
using Octopus.Core.Serialization;
using Octopus.Core.Features.Converters;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;
using CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.DeploymentTargetDiscoveryExecution;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Executions.Jira;
using CalvaDor.ExecutionsV2.Model.Executions.LongRunning;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;
using CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.Model.Executions.Summary;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition.IdempotentCalamari;
using CalvaDor.ExecutionsV2.Model.PackageRetention;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Users;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using PackageWorkerLeasingExecution = CalvaDor.ExecutionsV2.Model.PackageAcquisition.PackageWorkerLeasingExecution;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.TinyTypes;
using Octopus.Variables;
using IInterceptor = Microsoft.EntityFrameworkCore.Diagnostics.IInterceptor;

namespace CalvaDor.ExecutionsV2.Persistence
{
 /// <summary>
 /// Each instance holds an optional ProcessExecutionId and its own lazy serializer settings. With
 /// EF's default model caching, the model built by OnModelCreating is reused by later instances of
 /// this type. Anything OnModelCreating hands to that model, such as the settings passed to the
 /// JSON mappings, therefore comes from the instance that first built it.
 /// </summary>
 public class ExecutionsDbContext : DbContext
    {
        /// <summary>
        /// Created on the first read of Value. Most JSON mappings below receive the Lazy itself.
        /// The compressed encrypted mapping for TaskLogState reads Value instead, so building the
        /// model always creates the settings.
        /// </summary>
        readonly Lazy<JsonSerializerSettings> serializerSettings;
        /// <summary>
        /// Kept so OnModelCreating can look up the master key extension again and pass the same
        /// options to ConfigureMasterKeyEncryption at the end of model building.
        /// </summary>
        readonly DbContextOptions options;

        /// <summary>
        /// Used when saving new entities to mark the executions as being new.
        /// </summary>
        public ProcessExecutionId? ProcessExecutionId { get; private set; }

        /// <summary>
        /// Construction fails before any query or save can run when the options lack master key
        /// encryption, so every usable instance has a key captured in its serializer settings.
        /// </summary>
        public ExecutionsDbContext(DbContextOptions options) : base(options)
        {
            // Null either when the options carry no MasterKeyEncryptionOptionsExtension or when
            // that extension's MasterKeyEncryption is null; the check below treats both cases the
            // same.
            var masterKeyEncryption = options.FindExtension<MasterKeyEncryptionOptionsExtension>()?.MasterKeyEncryption;
            if (masterKeyEncryption == null)
            {
                // InvalidOperationException is thrown from the constructor, so dependency
                // injection or whatever code creates the context sees the failure at resolve time.
                throw new InvalidOperationException("Master key encryption missing");
            }

            // Only the factory is stored here; no converters exist until Value is first read.
            serializerSettings = CreateDbContextJsonSerializerSettings(masterKeyEncryption);
            this.options = options;
        }

        /// <summary>
        /// Public and static, so the same settings can be built from a key without a context. The
        /// Lazy uses its default thread mode, so concurrent first reads of Value run the factory
        /// once and share one settings object. Newtonsoft uses the first converter in the list
        /// whose CanConvert accepts a type, so the order of the list matters wherever two
        /// converters could claim the same type.
        /// </summary>
        public static Lazy<JsonSerializerSettings> CreateDbContextJsonSerializerSettings(IMasterKeyEncryption masterKeyEncryption)
        {
            // DateParseHandling.None keeps date-like JSON text as strings when read into untyped
            // values. TypeNameHandling.Auto writes a $type marker only where the runtime type
            // differs from the declared type, so polymorphic members round trip, and renaming or
            // moving such a type affects stored rows. StringEnumConverter writes enum names, not
            // numbers. The three sensitive converters and the variable converter get the same key
            // the constructor checked.
            return new Lazy<JsonSerializerSettings>(() => new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                TypeNameHandling = TypeNameHandling.Auto,
                Converters =
                {
                    new Octopus.TinyTypes.Json.TinyTypeJsonConverter(),
                    new SensitiveStringConverter(masterKeyEncryption),
                    new SensitiveStringArrayConverter(masterKeyEncryption),
                    new VariableConverter(masterKeyEncryption),
                    new ReferenceCollectionJsonConverter(),
                    new ReadOnlyReferenceCollectionJsonConverter(),
                    new OctopusVersionConverter(true),
                    new ScriptFileWithContentConverter(),
                    new Newtonsoft.Json.Converters.StringEnumConverter()
                },
                ContractResolver = new CalvaDor.ExecutionsV2.Model.LegacyByteArrayAwarePrivateMemberContractResolver()
            });
        }

        /// <summary>
        /// A single connection cannot span multiple ProcessExecutions so set this ProcessExecutionId
        /// before saving to connect entities with a ProcessExecution.
        /// </summary>
        public void SetProcessExecutionIdToAssociateWithNewEntities(ProcessExecutionId processExecutionId)
        {
            // Overwrites any earlier value, and nothing in this type clears it, so it stays in
            // effect for every later save on this instance.
            ProcessExecutionId = processExecutionId;
        }

        /// <summary>
        /// Runs once for each context instance, after the options passed to the constructor have
        /// been applied.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            base.OnConfiguring(optionsBuilder);
            // Migration SQL for this context comes from
            // ProcessExecutionSqlServerMigrationsSqlGenerator instead of the provider's default
            // generator. Only migration generation uses this service, not normal queries or saves.
            optionsBuilder.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator, ProcessExecutionSqlServerMigrationsSqlGenerator>();
            // A new interceptor is created for each context instance, so any state it keeps is
            // scoped to that context.
            optionsBuilder.AddInterceptors(new AddProcessExecutionIdInterceptor());
        }

        /// <summary>
        /// The only DbSet on the context. Other entity types are reached through navigations from a
        /// process execution or through Set&lt;T&gt;().
        /// </summary>
        public DbSet<ProcessExecution> ProcessExecutions { get; set; }

        /// <summary>
        /// Conventions here cover every mapped property of the given CLR types on every entity
        /// type. They are applied before OnModelCreating, so a property-level configuration there
        /// can still override them.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Every NodaTime Instant property on any entity goes through InstantValueConverter,
            // with no per-property setup needed.
            configurationBuilder.Properties(typeof(Instant))
                .HaveConversion(typeof(InstantValueConverter));
            // TimeSpan is stored as its tick count in a 64-bit integer column. One tick is 100
            // nanoseconds, so 90 seconds is stored as 900,000,000.
            configurationBuilder.Properties(typeof(TimeSpan))
                .HaveConversion(typeof(Microsoft.EntityFrameworkCore.Storage.ValueConversion.TimeSpanToTicksConverter));
            // For properties mapped directly as columns, sensitive values use the placeholder
            // converters. The master-key converters in the JSON settings only act on sensitive
            // values serialised inside JSON-mapped properties.
            configurationBuilder.Properties<SensitiveStringArray>()
                .HaveConversion<SensitiveStringArrayPlaceholderValueConverter>();
            configurationBuilder.Properties<SensitiveString>()
                .HaveConversion<SensitiveStringPlaceholderValueConverter>();
            // A trace id is 16 bytes, written as 32 hexadecimal characters, so a fixed char(32)
            // column fits it exactly.
            configurationBuilder.Properties<ActivityTraceId>()
                .HaveConversion<ActivityTraceIdConverter>()
                .HaveColumnType("char(32)");
            // A span id is 8 bytes, which is 16 hexadecimal characters.
            configurationBuilder.Properties<ActivitySpanId>()
                .HaveConversion<ActivitySpanIdConverter>()
                .HaveColumnType("char(16)");
            // A trace parent is version (2 characters), trace id (32), span id (16) and flags (2),
            // joined by three dashes: 2 + 32 + 16 + 2 + 3 = 55 characters.
            configurationBuilder.Properties<Octopus.Diagnostics.OpenTelemetry.TraceParent>()
                .HaveConversion<TraceParentConverter>()
                .HaveColumnType("char(55)");
            // Every enum property is stored as the text of its member name. Reordering enum values
            // changes nothing stored, but renaming a member makes rows that hold the old name fail
            // to read back.
            configurationBuilder.Properties<Enum>().HaveConversion<string>();

            // Each identifier type listed here gets a converter to its underlying value type. A
            // new tiny-type property on any entity needs its type added to this list, or it gets
            // no conversion from here.
            ConfigureTinyType<ProcessExecutionId>(configurationBuilder);
            ConfigureTinyType<StepExecutionId>(configurationBuilder);
            ConfigureTinyType<MachineExecutionId>(configurationBuilder);
            ConfigureTinyType<ActionExecutionId>(configurationBuilder);
            ConfigureTinyType<ScriptExecutionId>(configurationBuilder);
            ConfigureTinyType<CalamariExecutionId>(configurationBuilder);
            ConfigureTinyType<AcquisitionTaskPlanExecutionId>(configurationBuilder);
            ConfigureTinyType<TaskLogStateId>(configurationBuilder);
            ConfigureTinyType<ScriptOutputFilterStateId>(configurationBuilder);
            ConfigureTinyType<KnownExecutionErrorId>(configurationBuilder);
            ConfigureTinyType<TransientErrorDetectionExecutionId>(configurationBuilder);
            ConfigureTinyType<GuidanceExecutionId>(configurationBuilder);
            ConfigureTinyType<GuidanceInterruptionCreationExecutionId>(configurationBuilder);
            ConfigureTinyType<WaitForGuidanceInterruptionExecutionId>(configurationBuilder);
            ConfigureTinyType<InterruptionExecutionId>(configurationBuilder);
            ConfigureTinyType<DispatcherExecutionId>(configurationBuilder);
            ConfigureTinyType<ActionExecutorExecutionId>(configurationBuilder);
            ConfigureTinyType<WorkerLeasingExecutionId>(configurationBuilder);
            ConfigureTinyType<WorkerReleasingExecutionId>(configurationBuilder);
            ConfigureTinyType<HealthCheckId>(configurationBuilder);
            ConfigureTinyType<EmailId>(configurationBuilder);
            ConfigureTinyType<ActionRetryExecutionId>(configurationBuilder);
            ConfigureTinyType<MachineRetentionExecutionId>(configurationBuilder);
            ConfigureTinyType<ParallelRetentionExecutionId>(configurationBuilder);
            ConfigureTinyType<RetentionParallelSlotId>(configurationBuilder);
            ConfigureTinyType<RetentionPolicyExecutionId>(configurationBuilder);
            ConfigureTinyType<CommandExecutionId>(configurationBuilder);
            ConfigureTinyType<ScriptOutputActionExecutionId>(configurationBuilder);
            ConfigureTinyType<DelayExecutionId>(configurationBuilder);
            ConfigureTinyType<ActionTimeoutExecutionId>(configurationBuilder);
            ConfigureTinyType<ExternalInterruptionId>(configurationBuilder);
            ConfigureTinyType<ExecutionsInterruptionId>(configurationBuilder);
            ConfigureTinyType<ActionResumptionExecutionId>(configurationBuilder);
            ConfigureTinyType<ResumeCurrentStepsExecutionId>(configurationBuilder);
            ConfigureTinyType<GuidanceInterruptionCreationExecutionId>(configurationBuilder);
            ConfigureTinyType<ChildDeploymentOutcome>(configurationBuilder);
            ConfigureTinyType<WaitForGuidanceInterruptionExecutionId>(configurationBuilder);
            ConfigureTinyType<DeploymentTargetDiscoveryStepExecutionId>(configurationBuilder);
            ConfigureTinyType<OctoParallelForPackageAcquisitionSinglePackageExecutionId>(configurationBuilder);
            ConfigureTinyType<PackageAcquisitionSinglePackageExecutionUnderGuidanceId>(configurationBuilder);
            ConfigureTinyType<PackageAcquisitionSinglePackageExecutionId>(configurationBuilder);
            ConfigureTinyType<PackageRetentionExecutionId>(configurationBuilder);
            ConfigureTinyType<OctoParallelForPackageRetentionExecutionId>(configurationBuilder);
            ConfigureTinyType<PackageRetentionOnMachineCommandExecutionId>(configurationBuilder);
            ConfigureTinyType<OfflineDropOperationId>(configurationBuilder);
            ConfigureTinyType<PackageMementoItemId>(configurationBuilder);
            ConfigureTinyType<GitResourceMementoItemId>(configurationBuilder);
            ConfigureTinyType<CollectOfflineDropAsArtifactExecutionId>(configurationBuilder);
            ConfigureTinyType<ReleasePackageLockMachineExecutionId>(configurationBuilder);
            ConfigureTinyType<ReleasePackageLocksPlanId>(configurationBuilder);
            ConfigureTinyType<OctoParallelForReleasePackageLocksExecutionId>(configurationBuilder);
            ConfigureTinyType<ReleasePackageLocksOnPackageWorkerExecutionId>(configurationBuilder);
            ConfigureTinyType<DischargePackageWorkerExecutionId>(configurationBuilder);
            ConfigureTinyType<ReleasePackageWorkersExecutionId>(configurationBuilder);
            ConfigureTinyType<FinalizeProcessExecutionInvocationExecutionId>(configurationBuilder);
            ConfigureTinyType<TriggerArgoCDSyncExecutionId>(configurationBuilder);
            ConfigureTinyType<PackageWorkerLeasingExecutionId>(configurationBuilder);
            ConfigureTinyType<ExecutionsDependencyActionExecutionId>(configurationBuilder);
            ConfigureTinyType<ExecutionsMachineRequiringPackageExecutionId>(configurationBuilder);
            ConfigureTinyType<VerifyArgoCDApplicationHealthyExecutionId>(configurationBuilder);
            ConfigureTinyType<WaitForArgoCDPullRequestsMergedExecutionId>(configurationBuilder);
            ConfigureTinyType<DeploymentId>(configurationBuilder);
            ConfigureTinyType<ExternalServerTaskId>(configurationBuilder);
            ConfigureTinyType<ServerTaskId>(configurationBuilder);
            ConfigureTinyType<SpaceId>(configurationBuilder);
            ConfigureTinyType<CorrelationId>(configurationBuilder);
            ConfigureTinyType<CalvaDor.MessageContracts.Features.Machines.MachineId>(configurationBuilder);
            ConfigureTinyType<ProjectId>(configurationBuilder);
            ConfigureTinyType<WorkerPoolId>(configurationBuilder);
            ConfigureTinyType<LeaseKey>(configurationBuilder);
            ConfigureTinyType<Octopus.Core.MessageContracts.ServiceBus.PersistUpdatedExecutionMachineVariablesCommandId>(configurationBuilder);
        }

        /// <summary>
        /// Builds the closed TinyTypeValueConverter for the tiny type and the type that
        /// UnderlyingValueType() reports for it. Reflection is needed because that second type
        /// argument is computed at run time. MakeGenericType throws ArgumentException during model
        /// configuration if the pair breaks the converter's generic constraints, so a bad entry
        /// fails when the model is built, not on first use.
        /// </summary>
        static void ConfigureTinyType<TType>(ModelConfigurationBuilder configurationBuilder)
        {
            var tinyTypeType = typeof(TType);
            var valueConverterType = typeof(TinyTypeValueConverter<,>).MakeGenericType(
                tinyTypeType,
                tinyTypeType.UnderlyingValueType());
            configurationBuilder.Properties(tinyTypeType)
                .HaveConversion(valueConverterType);
        }

        /// <summary>
        /// Runs when EF builds the model, which with default caching happens once per context type
        /// rather than once per instance. The order of the final calls matters. All entity
        /// registrations come first, then the shadow ProcessExecutionId properties, then the delete
        /// behavior rewrite, and master key configuration comes last.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // By default, navigation properties are lazy loaded with a proxy.
            // The proxy prevents annotations on the navigation properties, such
            // as HasColumnType and HasConversion.
            // Enabling "eager loading" via AutoInclude allows us to specify the
            // annotations on those properties.

            // some configuration should come from DbContextOptions since the configuration must end up
            // in the model package, not just the db context. This Model is used to create migrations and
            // some config does not transfer to the migration sql gen.
            IMasterKeyEncryption masterKeyEncryption = options.FindExtension<MasterKeyEncryptionOptionsExtension>()?.MasterKeyEncryption ?? new NoEncryption();

            // Tables, indexes and sequences with no explicit schema go into Executions, and
            // migrations create them there.
            modelBuilder.HasDefaultSchema("Executions");

            // Auto-included navigations load with every ProcessExecution query unless the query
            // calls IgnoreAutoIncludes. Each one added here therefore widens every load of a
            // process execution.
            modelBuilder.Entity<ProcessExecution>().Navigation(d => d.CurrentlyExecutingStepsExecutions).AutoInclude();
            modelBuilder.Entity<ProcessExecution>().Navigation(d => d.ResumeCurrentStepsExecution).AutoInclude();
            modelBuilder.Entity<ProcessExecution>().Navigation(d => d.ProcessCompletionExecution).AutoInclude();
            modelBuilder.Entity<ProcessExecution>().Navigation(d => d.TaskLogStates).AutoInclude();
            modelBuilder.Entity<ProcessExecution>().Navigation(d => d.Interruptions).AutoInclude();

            // Set on the base type, so every entity type derived from StepExecutionBase loads its
            // Error as well.
            modelBuilder.Entity<StepExecutionBase>().Navigation(d => d.Error).AutoInclude();

            // nvarchar used since that is the default
            // The column is only nvarchar(42) before this change so we need to override to it doesn't truncate the value
            // and fail when running unit tests
            modelBuilder.Entity<ProcessExecution>()
                .Property(x => x.ServerTaskId)
                .HasColumnType("nvarchar(50)");
            // The fixed index name lets migrations and hand-written SQL refer to the index. It
            // backs lookups of a process execution by its server task.
            modelBuilder.Entity<ProcessExecution>()
                .HasIndex(e => e.ServerTaskId)
                .HasDatabaseName("IX_ServerTaskId");

            // Called without AutoInclude, this adds no loading rule. ActionExecutions is filled
            // only when a query includes it explicitly or the related entities are already tracked
            // by the context.
            modelBuilder.Entity<MachineExecution>().Navigation(d => d.ActionExecutions);

            modelBuilder.Entity<ActionExecution>().Navigation(d => d.TransientErrorDetectionExecution).AutoInclude();
            // Stored as JSON text through this context's serializer settings, using the nullable
            // form of the JSON mapping.
            modelBuilder.Entity<ActionExecution>().Property(d => d.DeploymentTargetOnBehalfOf)
                .IsNullableJson(serializerSettings);

            // Loading this entity also loads the one referenced by Execution. The chain then
            // continues through that entity's own auto-includes, so the depth of a single load
            // grows with each link configured here.
            modelBuilder.Entity<TransientErrorDetectionForActionDispatcherExecution>().Navigation(d => d.Execution).AutoInclude();

            modelBuilder.Entity<GuidanceForActionDispatcherExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForActionDispatcherExecution>().Navigation(d => d.InterruptionExecution).AutoInclude();

            modelBuilder.Entity<GuidanceInterruptionExecution>().Navigation(d => d.ExecutionError).AutoInclude();
            modelBuilder.Entity<GuidanceInterruptionExecution>().Navigation(d => d.InterruptionCreationExecution).AutoInclude();
            modelBuilder.Entity<GuidanceInterruptionExecution>().Navigation(d => d.WaitForInterruptionExecution).AutoInclude();

            // Registered with no further setup, so these types are part of the model and get
            // mapped even when no navigation above names them.
            modelBuilder.Entity<EventBasedGuidanceInterruptionCreationExecution>();
            modelBuilder.Entity<EventBasedWaitForGuidanceInterruptionExecution>();

            modelBuilder.Entity<NewActionDispatcherExecution>().Navigation(d => d.GuidanceForNewActionDispatcherExecution).AutoInclude();
            modelBuilder.Entity<NewActionDispatcherExecution>().Navigation(d => d.WorkerLeasingExecution).AutoInclude();
            modelBuilder.Entity<NewActionDispatcherExecution>().Navigation(d => d.WorkerReleasingExecution).AutoInclude();
            modelBuilder.Entity<NewActionDispatcherExecution>().Navigation(d => d.ErrorDetected).AutoInclude();
            // TargetManifest is serialised with the shared settings, so the converters and
            // TypeNameHandling chosen in CreateDbContextJsonSerializerSettings decide its stored
            // form.
            modelBuilder.Entity<NewActionDispatcherExecution>()
                .Property(p => p.TargetManifest)
                .IsJson<TargetManifest>(serializerSettings);

            modelBuilder.Entity<GuidanceForNewActionDispatcherExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForNewActionDispatcherExecution>().Navigation(d => d.InterruptionExecution).AutoInclude();

            modelBuilder.Entity<ActionRetryExecution>().Navigation(d => d.ActionTimeoutExecution).AutoInclude();
            modelBuilder.Entity<ActionRetryExecution>().Navigation(d => d.DelayExecution).AutoInclude();

            // The executor specification is kept as JSON inside the retry row, not as a related
            // row, and carries no key or row version of its own.
            modelBuilder.Entity<ActionRetryExecution>()
                .Property(d => d.ActionExecutorExecutionSpecification)
                .IsJson<ActionExecutorExecution.Specification>(serializerSettings);

            modelBuilder.Entity<EventBasedActionTimeoutExecution>().Navigation(d => d.ActionExecutorExecution).AutoInclude();

            modelBuilder.Entity<ActionExecutorExecution>().Navigation(d => d.CommandExecution).AutoInclude();
            modelBuilder.Entity<ActionExecutorExecution>().Navigation(d => d.ScriptOutputActionExecution).AutoInclude();

            modelBuilder.Entity<EventBasedCalamariCommandExecution>().Navigation(d => d.CalamariExecution).AutoInclude();
            modelBuilder.Entity<EventBasedRawShellCommandExecution>().Navigation(d => d.ScriptExecution).AutoInclude();

            // Owned types have no table or key of their own by default. WorkerLeasedDetails
            // columns sit in the owner's table with the WorkerLeasedDetails_ prefix and always
            // load with the owner.
            modelBuilder.Entity<EventBasedWorkerLeasingExecution>().OwnsOne(p => p.WorkerLeasedDetails);
            modelBuilder.Entity<EventBasedWorkerLeasingExecution>()
                .Property(d => d.Worker)
                .IsNullableJson(serializerSettings);

            // The releasing execution owns its own copy of the details in its own columns; nothing
            // is shared with the leasing execution's copy.
            modelBuilder.Entity<EventBasedWorkerReleasingExecution>().OwnsOne(d => d.WorkerLeasedDetails);

            modelBuilder.Entity<CalamariExecution>().Navigation(d => d.CurrentScriptExecution).AutoInclude();
            modelBuilder.Entity<ScriptExecution>().Navigation(d => d.ServiceMessages);
            // PropertiesList is auto-included, but ServiceMessages is not. The properties
            // therefore load only when service messages are loaded in the first place.
            modelBuilder.Entity<ServiceMessage>().Navigation(d => d.PropertiesList).AutoInclude();
            modelBuilder.Entity<ScriptExecution>().Navigation(d => d.ScriptOutputFilterState).AutoInclude();

            modelBuilder.Entity<ScriptExecution>()
                .Property(d => d.Worker)
                .IsNullableJson(serializerSettings);

            // These lists are each held as JSON text in a single column, so LINQ queries cannot
            // filter on individual elements in SQL; a whole list is read or written as one value.
            modelBuilder.Entity<ScriptExecution>()
                .Property(d => d.CollectedArtifacts)
                .IsJson<CollectedArtifact>(serializerSettings);

            modelBuilder.Entity<ScriptExecution>()
                .Property(d => d.ScriptOutputActions)
                .IsJson<ScriptOutputAction>(serializerSettings);

            modelBuilder.Entity<ScriptExecution>()
                .Property(d => d.OutputVariables)
                .IsJson<OutputVariable>(serializerSettings);
            // SSH progress updates that arrive out of order and the long-running operation state
            // are also kept in the script row as JSON.
            modelBuilder.Entity<SshScriptExecution>()
                .Property(d => d.OutOfOrderSshProgressUpdates)
                .IsJson<SshProgressUpdate>(serializerSettings);

            modelBuilder.Entity<SshScriptExecution>()
                .Property(d => d.LongRunningOperation)
                .IsJson<LongRunningOperation>(serializerSettings);

            // InnerError points at another KnownExecutionError, so errors can form a chain. It is
            // not auto-included, so inner errors beyond the first level load only on request.
            modelBuilder.Entity<KnownExecutionError>().Navigation(d => d.InnerError);
            modelBuilder.Entity<KnownExecutionError>().Property(d => d.ErrorType);

            // Unlike the other JSON mappings, this one takes the master key encryption resolved
            // above, or NoEncryption when the options lack the extension, together with the
            // realised settings object. Reading Value here forces the lazy settings to be created
            // while the model is built.
            modelBuilder.Entity<TaskLogState>()
                .Property(t => t.SensitiveValueMaskerState)
                .IsCompressedEncryptedJson(masterKeyEncryption, serializerSettings.Value);

            modelBuilder.Entity<DeploymentTargetDiscoveryStepExecution>().Navigation(d => d.NewActionDispatcherExecution);

            // Acquisition task plan executions load with every package acquisition execution.
            modelBuilder.Entity<PackageAcquisitionExecution>().Navigation(d => d.AcquisitionTaskPlanExecutions).AutoInclude();

            modelBuilder.Entity<PackageAcquisitionExecution>()
                .Property(e => e.PlannedStep)
                .IsJson<PlannedStep>(serializerSettings);
            modelBuilder.Entity<PackageAcquisitionExecution>()
                .Property(e => e.ExecutionsOctoParallelForSinglePackageExecutions)
                .IsNullableJson<ExecutionsOctoParallel>(serializerSettings);
            modelBuilder.Entity<ReleasePackageLocksStepExecution>()
                .Property(e => e.ExecutionsOctoParallelForReleasePackageLocks)
                .IsNullableJson<ExecutionsOctoParallel>(serializerSettings);

            // DataVersion is a row version: the database sets it on every insert and update, and
            // EF adds it to the WHERE clause of updates and deletes. If two contexts load the same
            // row and both save, the second save matches zero rows and EF throws
            // DbUpdateConcurrencyException.
            modelBuilder.Entity<PackageAcquisitionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();

            // The single-package parallel execution, retention, mementos and worker leasing all
            // load with the acquisition. A query for one acquisition execution therefore fans out
            // into each of these related loads.
            modelBuilder.Entity<PackageAcquisitionExecution>()
                .Navigation(d => d.OctoParallelForPackageAcquisitionSinglePackageExecution).AutoInclude();

            modelBuilder.Entity<PackageAcquisitionExecution>().Navigation(d => d.PackageRetentionExecution).AutoInclude();
            modelBuilder.Entity<PackageAcquisitionExecution>().Navigation(d => d.GitResourceMemento).AutoInclude();
            modelBuilder.Entity<PackageAcquisitionExecution>().Navigation(d => d.PackageMemento).AutoInclude();
            modelBuilder.Entity<PackageAcquisitionExecution>().Navigation(d => d.PackageWorkerLeasingExecution).AutoInclude();

            // With no type argument, the JSON mapping takes its type from the property itself.
            modelBuilder.Entity<GitResourceMementoItem>()
                .Property(e => e.GitResourceIdentity)
                .IsJson(serializerSettings);
            modelBuilder.Entity<GitResourceMementoItem>()
                .Property(e => e.StoredPackage)
                .IsJson(serializerSettings);

            modelBuilder.Entity<PackageMementoItem>()
                .Property(e => e.PackageIdentity)
                .IsJson(serializerSettings);
            modelBuilder.Entity<PackageMementoItem>()
                .Property(e => e.StoredPackage)
                .IsJson(serializerSettings);

            // Same auto-include pattern for the package acquisition branch. Loading the parallel
            // execution pulls in its transient error detection, whose Execution in turn loads as
            // well.
            modelBuilder.Entity<OctoParallelForPackageAcquisitionExecution>().Navigation(d => d.TransientErrorDetectionExecution).AutoInclude();
            modelBuilder.Entity<TransientErrorDetectionForPackageAcquisitionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForPackageAcquisitionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForPackageAcquisitionExecution>().Navigation(d => d.InterruptionExecution).AutoInclude();

            // Leasing package workers is guarded by its own row version, apart from the
            // acquisition execution that includes it.
            modelBuilder.Entity<PackageWorkerLeasingExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // Dependency actions load with the leasing execution, and their nested data comes
            // along as JSON in the same rows.
            modelBuilder.Entity<PackageWorkerLeasingExecution>().Navigation(d => d.DependencyActionExecutions).AutoInclude();

            // Machine-requiring executions are stored as JSON inside the dependency action row,
            // not as rows of their own. A change to any of them rewrites this row and is checked
            // by its DataVersion.
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(d => d.MachineRequiringPackageExecutions)
                .IsJson<ExecutionsMachineRequiringPackageExecution>(serializerSettings);
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.MachinesRequiringPackage)
                .IsJson(serializerSettings);
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.WorkersRequiringPackages)
                .IsJson(serializerSettings);
            // Package, git resource and no-package dependencies are each a nullable JSON column on
            // the same row.
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.PackageDependency)
                .IsNullableJson(serializerSettings);
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.GitResourceDependency)
                .IsNullableJson(serializerSettings);
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.NoPackageDependency)
                .IsNullableJson(serializerSettings);
            modelBuilder.Entity<ExecutionsDependencyActionExecution>()
                .Property(e => e.DataVersion)
                .IsRowVersion();

            // Package retention follows the same pattern as acquisition: the parallel retention
            // execution, its transient error detection and the guidance wrapper each auto-include
            // the next link.
            modelBuilder.Entity<OctoParallelForPackageRetentionExecution>().Navigation(d => d.TransientErrorDetectionExecution).AutoInclude();
            modelBuilder.Entity<TransientErrorDetectionForPackageRetentionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForPackageRetentionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForPackageRetentionExecution>().Navigation(d => d.InterruptionExecution).AutoInclude();

            modelBuilder.Entity<PackageRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // The planned step is stored whole as JSON, so the step definition is read back
            // exactly as it was serialised, whatever later changes are made to the original.
            modelBuilder.Entity<PackageRetentionExecution>()
                .Property(e => e.PlannedStep)
                .IsJson<PlannedStep>(serializerSettings);
            modelBuilder.Entity<PackageRetentionExecution>()
                .Property(e => e.OctoParallelForRetention)
                .IsNullableJson<ExecutionsOctoParallel>(serializerSettings);

            modelBuilder.Entity<PackageRetentionExecution>()
                .Navigation(d => d.OctoParallelForPackageRetentionExecutions).AutoInclude();

            // Machine executions of a process step are not auto-included and must be included
            // explicitly in a query.
            modelBuilder.Entity<ProcessStepExecution>().Navigation(d => d.MachineExecutions);

            modelBuilder.Entity<MachineRetentionExecution>().Navigation(d => d.TransientErrorDetectionExecution).AutoInclude();
            modelBuilder.Entity<MachineRetentionExecution>().Property(d => d.RetentionPolicySets).IsJson(serializerSettings);
            modelBuilder.Entity<TransientErrorDetectionForMachineRetentionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForMachineRetentionExecution>().Navigation(d => d.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForMachineRetentionExecution>().Navigation(d => d.InterruptionExecution).AutoInclude();
            // Loading an ApplyRetentionStepExecution loads its MachineRetentionExecutions. Each of
            // those loads its TransientErrorDetectionExecution, which loads its Execution, so one
            // query walks three levels.
            modelBuilder.Entity<ApplyRetentionStepExecution>().Navigation(d => d.MachineRetentionExecutions).AutoInclude();

            // Offline drop artifact executions are not auto-included.
            modelBuilder.Entity<CollectOfflineDropsAsArtifactStepExecution>().Navigation(d => d.CollectOfflineDropAsArtifactExecutions);


            // Execution target details are owned columns in the CalamariExecution table and load
            // with it.
            modelBuilder.Entity<CalamariExecution>().OwnsOne(p => p.ExecutionTargetDetails);

            modelBuilder.Entity<CalamariExecution>()
                .Property(e => e.Worker)
                .IsNullableJson(serializerSettings);

            // Three owned properties on one owner. Each gets its own column prefix, OutputState_,
            // DebugState_ and ErrorState_, in the ScriptOutputFilterState table.
            modelBuilder.Entity<ScriptOutputFilterState>(b =>
            {
                b.OwnsOne(e => e.OutputState);
                b.OwnsOne(e => e.DebugState);
                b.OwnsOne(e => e.ErrorState);
            });

            
            modelBuilder.Entity<EventBasedOldActionDispatcherExecution>().Navigation(p => p.GuidanceExecution).AutoInclude();
            modelBuilder.Entity<GuidanceForOldActionDispatcherExecution>().Navigation(g => g.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForOldActionDispatcherExecution>().Navigation(g => g.InterruptionExecution).AutoInclude();

            
            
            // A health check action handler loads both the health check and the machine update
            // execution it references.
            modelBuilder.Entity<HealthCheckActionHandlerExecution>().Navigation(e => e.HealthCheckExecution).AutoInclude();
            modelBuilder.Entity<HealthCheckActionHandlerExecution>().Navigation(e => e.UpdateMachinesInDeploymentExecution).AutoInclude();

            // Registered so these execution types are mapped even without a navigation leading to
            // them from a configured type.
            modelBuilder.Entity<EventDrivenHealthCheckExecution>();
            modelBuilder.Entity<EventDrivenUpdateMachinesInDeploymentExecution>();

            // The responsible user is stored in owned columns alongside the manual intervention
            // interruption.
            modelBuilder.Entity<ExecutionsManualInterventionInterruption>()
                .OwnsOne(e => e.ResponsibleUser);

            // On this interruption type ResponsibleUser is left out of the model, so its value is
            // not saved and is not set from the database on reload.
            modelBuilder.Entity<ExecutionsArgoCDApplicationSyncInterruption>()
                .Ignore(e => e.ResponsibleUser);

            // Resuming current steps loads every wrapped action resumption, and each of those
            // loads its own wrapped execution and interruption.
            modelBuilder.Entity<ResumeCurrentStepsExecution>().Navigation(e => e.WrappedActionResumptionExecutions).AutoInclude();
            modelBuilder.Entity<TransientErrorDetectionForActionResumptionExecution>().Navigation(e => e.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForActionResumptionExecution>().Navigation(e => e.Execution).AutoInclude();
            modelBuilder.Entity<GuidanceForActionResumptionExecution>().Navigation(e => e.InterruptionExecution).AutoInclude();

            // The key is never generated by the database. Code must assign Id before the entity is
            // saved, and every ValueGeneratedNever call from here on applies the same rule to its
            // type.
            modelBuilder.Entity<ManualActionHandlerResumptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<VerifyArgoCDApplicationHealthyActionHandlerResumptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<WaitForArgoCDPullRequestsMergedActionHandlerResumptionExecution>()
                .Property(s => s.Id)
                .ValueGeneratedNever();

            // Base execution types get the same rule, so the rule also covers the types derived
            // from them.
            modelBuilder.Entity<ActionExecutorExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<ActionRetryExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseActionTimeoutExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseGuidanceInterruptionCreationExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseGuidanceInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseInterruptionCreationExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseWaitForGuidanceInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseWaitForInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseWorkerLeasingExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseWorkerReleasingExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseCreateChildDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseWaitForChildDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<DeployReleaseActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedCreateChildDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedWaitForChildDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();

            // Command executions of every kind listed here must carry a code-assigned Id when they
            // are first added.
            modelBuilder.Entity<BaseCommandExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedCalamariCommandExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedRawShellCommandExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<NoOpCommandExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<OfflineDropCommandExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseDelayExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<ResilientDelayExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EmailActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedActionTimeoutExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedGuidanceInterruptionCreationExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedInterruptionCreationExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedJiraServiceDeskActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedOldActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedWaitForGuidanceInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedWaitForInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedWorkerLeasingExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedWorkerReleasingExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventDrivenHealthCheckExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventDrivenUpdateMachinesInDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForActionResumptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForNewActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForOldActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceInterruptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<HealthCheckActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<HealthCheckExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<ManualActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            
            // The remaining handler, dispatcher, wrapper and error types follow the same rule,
            // including KnownExecutionError further on.
            modelBuilder.Entity<EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<NewActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<BaseScriptOutputActionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedScriptOutputActionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<ServerActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForMachineRetentionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<TransientErrorDetectionForMachineRetentionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<TransientErrorDetectionForActionDispatcherExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<TransientErrorDetectionForActionResumptionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<UpdateMachinesInDeploymentExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            // Error records get code-assigned ids as well, so an error's Id is set before it
            // reaches the database.
            modelBuilder.Entity<KnownExecutionError>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForPackageAcquisitionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<TransientErrorDetectionForPackageAcquisitionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<GuidanceForPackageRetentionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<TransientErrorDetectionForPackageRetentionExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<FinalizeProcessExecutionInvocationExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();
            modelBuilder.Entity<EventBasedTriggerArgoCDSyncActionHandlerExecution>()
                .Property(e => e.Id)
                .ValueGeneratedNever();

            // A manual action handler loads both its interruption creation execution and its wait
            // execution, so its state is complete after one query.
            modelBuilder.Entity<ManualActionHandlerExecution>()
                .Navigation(e => e.InterruptionCreationExecution)
                .AutoInclude();
            modelBuilder.Entity<ManualActionHandlerExecution>()
                .Navigation(e => e.WaitForInterruptionExecution)
                .AutoInclude();
            // A deploy-release handler loads both the create and wait child deployment executions
            // with it.
            modelBuilder.Entity<DeployReleaseActionHandlerExecution>()
                .Navigation(e => e.CreateChildDeploymentExecution)
                .AutoInclude();
            modelBuilder.Entity<DeployReleaseActionHandlerExecution>()
                .Navigation(e => e.WaitForChildDeploymentExecution)
                .AutoInclude();
            // Registered so the event-based child deployment types are mapped as entities in their
            // own right.
            modelBuilder.Entity<EventBasedCreateChildDeploymentExecution>();
            modelBuilder.Entity<EventBasedWaitForChildDeploymentExecution>();

            // Row versions set on the base types are inherited by their derived entity types.
            modelBuilder.Entity<BaseCreateChildDeploymentExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<BaseWaitForChildDeploymentExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // Concurrent writers of the same process execution are detected here. A caller
            // catching DbUpdateConcurrencyException has to reload before retrying, because the
            // DataVersion held in memory no longer matches the row.
            modelBuilder.Entity<ProcessExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ProcessStepExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<MachineExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ActionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<TransientErrorDetectionForActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceInterruptionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedOldActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<NewActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // Each command execution type carries its own row version, so concurrent updates to
            // one command surface as concurrency exceptions rather than lost writes.
            modelBuilder.Entity<EventBasedCalamariCommandExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedRawShellCommandExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<OfflineDropCommandExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedScriptOutputActionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ActionExecutorExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedWorkerLeasingExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedWorkerReleasingExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ActionRetryExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForNewActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ApplyRetentionStepExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<DeploymentTargetDiscoveryStepExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<MachineRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<TransientErrorDetectionForMachineRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForMachineRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<RetentionPolicyExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ResilientDelayExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<EventBasedActionTimeoutExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForOldActionDispatcherExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<CollectOfflineDropsAsArtifactStepExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<CollectOfflineDropAsArtifactExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<CalamariExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<MachineRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<OctoParallelForPackageAcquisitionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<TransientErrorDetectionForPackageAcquisitionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForPackageAcquisitionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<PackageAcquisitionSinglePackageExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<OctoParallelForReleasePackageLocksExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<OctoParallelForPackageRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // The idempotent command is stored as JSON in the parallel retention row.
            modelBuilder.Entity<OctoParallelForPackageRetentionExecution>()
                .Property(e => e.IdempotentCalamariCommand)
                .IsJson<IdempotentCalamariCommand>(serializerSettings);
            modelBuilder.Entity<TransientErrorDetectionForPackageRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<GuidanceForPackageRetentionExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<PackageRetentionOnMachineExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            // Releasing package locks loads both its parallel executions and its per-machine
            // executions.
            modelBuilder.Entity<ReleasePackageLocksStepExecution>()
                .Navigation(d => d.OctoParallelForReleasePackageLocksExecutions).AutoInclude();
            modelBuilder.Entity<ReleasePackageLocksStepExecution>()
                .Navigation(d => d.ReleasePackageLockMachineExecutions).AutoInclude();
            // Finalizing loads the worker release execution, which in turn loads its lock releases
            // and its discharges. One query therefore returns the whole release tree.
            modelBuilder.Entity<FinalizeProcessExecutionInvocationExecution>()
                .Navigation(d => d.ReleasePackageWorkersExecution).AutoInclude();
            modelBuilder.Entity<ReleasePackageWorkersExecution>()
                .Navigation(d => d.ReleasePackageLocksOnPackageWorkersExecutions).AutoInclude();
            modelBuilder.Entity<ReleasePackageWorkersExecution>()
                .Navigation(d => d.DischargePackageWorkerExecutions).AutoInclude();

            // Parallel state for lock release and for discharge is kept as nullable JSON in the
            // release row.
            modelBuilder.Entity<ReleasePackageWorkersExecution>()
                .Property(e => e.ReleasePackageLocksOnWorkersOctoParallel)
                .IsNullableJson<ExecutionsOctoParallel>(serializerSettings);

            modelBuilder.Entity<ReleasePackageWorkersExecution>()
                .Property(e => e.DischargePackageWorkersOctoParallel)
                .IsNullableJson(serializerSettings);

            modelBuilder.Entity<FinalizeProcessExecutionInvocationExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ReleasePackageWorkersExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<ReleasePackageLocksOnPackageWorkerExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<DischargePackageWorkerExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();

            // Execution parameters are stored whole as JSON, so every converter in the shared
            // settings, including the sensitive value converters, applies to them.
            modelBuilder.Entity<CalamariExecution>()
                .Property(s => s.CalamariExecutionParameters)
                .IsJson<CalamariExecutionParameters>(serializerSettings);

            // Named indexes on ProcessExecutionId support loading every Calamari and script
            // execution for one process execution without a table scan.
            modelBuilder.Entity<CalamariExecution>().HasIndex(e => e.ProcessExecutionId)
                .HasDatabaseName("IX_CalamariExecution_ProcessExecutionId");

            modelBuilder.Entity<ScriptExecution>().HasIndex(e => e.ProcessExecutionId)
                .HasDatabaseName("IX_ScriptExecution_ProcessExecutionId");

            // Script executions and their SSH and Tentacle variants each carry a row version.
            modelBuilder.Entity<ScriptExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<SshScriptExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();
            modelBuilder.Entity<TentacleScriptExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();

            // The whole plan lives in one JSON column. Nested members whose runtime type differs
            // from the declared type carry $type markers, so renaming or moving those types
            // affects plans already stored.
            modelBuilder.Entity<ProcessExecution>()
                .Property(s => s.Plan)
                .IsJson<ExecutionPlan>(serializerSettings);
            modelBuilder.Entity<ProcessExecution>()
                .Property(s => s.Tags)
                .IsJson<TenantTag>(serializerSettings);
            modelBuilder.Entity<ProcessExecution>()
                .Property(s => s.WorkerPools)
                .IsJson<ExecutionsWorkerPool>(serializerSettings);
            modelBuilder.Entity<ProcessExecution>()
                .Property(m => m.WorkerLeases)
                .IsNullableJson(serializerSettings);
            modelBuilder.Entity<ProcessExecution>()
                .Property(m => m.ExecutionMetrics)
                .IsJson<ExecutionMetrics>(serializerSettings);

            // StepsOctoParallel may be empty on a process execution, while each step execution's
            // OctoParallel uses the non-nullable JSON mapping.
            modelBuilder.Entity<ProcessExecution>()
                .Property(e => e.StepsOctoParallel)
                .IsNullableJson<ExecutionsOctoParallel>(serializerSettings);
            modelBuilder.Entity<ProcessStepExecution>()
                .Property(e => e.OctoParallel)
                .IsJson<ExecutionsOctoParallel>(serializerSettings);
            modelBuilder.Entity<ApplyRetentionStepExecution>()
                .Property(e => e.OctoParallel)
                .IsJson<ExecutionsOctoParallel>(serializerSettings);
            modelBuilder.Entity<CollectOfflineDropsAsArtifactStepExecution>()
                .Property(e => e.OctoParallel)
                .IsJson<ExecutionsOctoParallel>(serializerSettings);            

            // The raw shell command is stored whole as JSON in the command execution row.
            modelBuilder.Entity<EventBasedRawShellCommandExecution>()
                .Property(e => e.Command)
                .IsJson<RawShellCommand>(serializerSettings);

            // The offline drop batch, the operations in progress and the first error all live as
            // JSON in the command row. FirstError is therefore not a KnownExecutionError row of
            // its own.
            modelBuilder.Entity<OfflineDropCommandExecution>()
                .Property(e => e.OfflineDropBatch)
                .IsJson<OfflineDropBatch>(serializerSettings);
            modelBuilder.Entity<OfflineDropCommandExecution>()
                .Property(e => e.ExecutingOperations)
                .IsJson<OfflineDropOperationId>(serializerSettings);
            modelBuilder.Entity<OfflineDropCommandExecution>()
                .Property(e => e.FirstError)
                .IsNullableJson<KnownExecutionError>(serializerSettings);

            // Deployment ids and drop locations to delete are JSON lists, so progress through them
            // is saved by rewriting the row.
            modelBuilder.Entity<RetentionPolicyExecution>()
                .Property(e => e.DeploymentIdsToDelete)
                .IsJson(serializerSettings);
            modelBuilder.Entity<RetentionPolicyExecution>()
                .Property(e => e.DropLocationsToDelete)
                .IsJson(serializerSettings);
            modelBuilder.Entity<RetentionPolicyExecution>()
                .Property(e => e.FirstOfflineDropDeletionError)
                .IsNullableJson(serializerSettings);

            // The plan is stored with its generic wrapper type, so the JSON shape follows
            // PlannedV2 of the plan type.
            modelBuilder.Entity<AcquisitionTaskPlanExecution>()
                .Property(e => e.AcquisitionTaskPlan)
                .IsJson<PlannedV2<AcquisitionTaskPlan>>(serializerSettings);

            // Named index for loading the acquisition task plans of one process execution.
            modelBuilder.Entity<AcquisitionTaskPlanExecution>()
                .HasIndex(e => e.ProcessExecutionId)
                .HasDatabaseName("IX_AcquisitionTaskPlanExecution_ProcessExecutionId");

            modelBuilder.Entity<ReleasePackageLockMachineExecution>()
                .Property(e => e.ReleasePackageLockPlan)
                .IsJson<PlannedV2<ReleasePackageLocksPlan>>(serializerSettings);
            #pragma warning disable CS0618 // Type or member is obsolete
            // PlannedStep is marked obsolete on StepExecutionBase, so the warning is suppressed
            // only around this mapping. The property stays in the model and is still stored as
            // JSON.
            modelBuilder.Entity<StepExecutionBase>()
                .Property(e => e.PlannedStep)
                .IsJson<PlannedStep>(serializerSettings);
            #pragma warning restore CS0618 // Type or member is obsolete
            modelBuilder.Entity<ReleasePackageLocksStepExecution>()
                .Property<byte[]>(e => e.DataVersion)
                .IsRowVersion();

            // Registered with no extra configuration so this step type is part of the model.
            modelBuilder.Entity<ApplyRetentionStepExecution>();

            // One-to-many with no navigation back from the step. The foreign key is the member
            // named ProcessExecutionIdNavigation on StepExecutionBase, created as a shadow
            // property when the class has no such member; a shadow key is reachable only through
            // EF APIs such as EF.Property.
            modelBuilder.Entity<ProcessExecution>()
                .HasMany<StepExecutionBase>(p => p.CurrentlyExecutingStepsExecutions)
                .WithOne()
                .HasForeignKey("ProcessExecutionIdNavigation");

            // Runs after every Entity call above, so the model it receives already contains all
            // those types and the relationship just configured.
            ProcessExecutionIdPropertyAdder.AddProcessExecutionIdShadowPropertyToAllEligibleEntities(modelBuilder);

            // Runs after the shadow property step, so relationships present by then are rewritten
            // whichever call added them.
            ReplaceCascadingDeleteRelationshipsWithClientCascade(modelBuilder);
            
            // The last model step, given the same options whose master key extension the
            // constructor checked.
            modelBuilder.ConfigureMasterKeyEncryption(options);

        }
        
        /// <summary>
        /// With ClientCascade, EF deletes dependents only when they are tracked, and the database
        /// foreign key gets no cascading action. Deleting a principal whose dependents are not
        /// loaded therefore fails with a constraint error from the database.
        /// </summary>
        static void ReplaceCascadingDeleteRelationshipsWithClientCascade(ModelBuilder modelBuilder)
        {
            // Only relationships whose DeleteBehavior is Cascade are changed; Restrict, SetNull,
            // NoAction and the rest keep their setting. EF makes required relationships Cascade by
            // default, so they end up here unless configured otherwise.
            foreach (var foreignKey in modelBuilder.Model.GetEntityTypes()
                         .SelectMany(e => e.GetForeignKeys())
                         .Where(fk => fk.DeleteBehavior == DeleteBehavior.Cascade))
            {
                // Changing the behavior on the model's foreign key during OnModelCreating carries
                // into the finished model and into migrations generated from it.
                foreignKey.DeleteBehavior = DeleteBehavior.ClientCascade;
            }
        }
    }
}
