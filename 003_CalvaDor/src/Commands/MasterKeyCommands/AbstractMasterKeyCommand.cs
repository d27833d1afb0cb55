/*
 * Shared base for the master key commands: it holds lazily resolved services, a per-run timestamp
 * for output file names, and helper steps that a subclass's Start calls in a fixed order. A
 * subclass takes the cluster-wide mutex, may upgrade the schema, switches the master key service
 * to its new encryption mode, and then calls InitializeStore before HandleMasterKeyActions,
 * HandleScrubPiiAction or RecordEvent, because those rely on what InitializeStore sets up. Each
 * action run gets its own child Autofac scope, in which all actions share one write transaction
 * that is committed once, after every action has finished. IsRotate decides whether each action
 * rotates or resets the data.
 */
using Autofac;
using Octopus.Core.Features.MasterKey;
using Octopus.Core.Features.MasterKey.Actions;
using Octopus.Core.Features.MasterKey.Reports;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.StepPackages;
using Octopus.Core.Threading;
using Octopus.Shared.Configuration.Instances;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared;
using Octopus.Shared.Startup;
using Octopus.Upgraders;
using Serilog;
using CalvaDor.Extensibility.MasterKey;

namespace CalvaDor.Commands.MasterKeyCommands
{
    public abstract class AbstractMasterKeyCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Each service is wrapped in Lazy, so it is not resolved until the matching property below
        /// reads Value during a run.
        /// </summary>
        private readonly Lazy<ILifetimeScope> rootLifetimeScope;
        private readonly Lazy<IMasterKeyService> masterKeyService;
        private readonly Lazy<IStepPackageInitializer> stepPackageInitializer;
        private readonly Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider;
        private readonly Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies;

        protected AbstractMasterKeyCommand(
            Lazy<ILifetimeScope> rootLifetimeScope,
            Lazy<IMasterKeyService> masterKeyService,
            Lazy<IStepPackageInitializer> stepPackageInitializer,
            Lazy<ISqlConnectionStringProvider> sqlConnectionStringProvider,
            IApplicationInstanceSelector instanceSelector,
            Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies,
            ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.rootLifetimeScope = rootLifetimeScope;
            this.masterKeyService = masterKeyService;
            this.stepPackageInitializer = stepPackageInitializer;
            this.sqlConnectionStringProvider = sqlConnectionStringProvider;
            this.upgradeScriptDependencies = upgradeScriptDependencies;
        }

        /// <summary>
        /// Captured once per command instance, so the key, certificate and report files written by
        /// one run share the same suffix, e.g. MasterKey-20240101-093000.txt beside
        /// CalvaDor-20240101-093000.pfx.
        /// </summary>
        private readonly string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        protected ILifetimeScope RootLifetimeScope => rootLifetimeScope.Value;
        protected IMasterKeyService MasterKeyService => masterKeyService.Value;
        protected IStepPackageInitializer StepPackageInitializer => stepPackageInitializer.Value;
        protected ISqlConnectionStringProvider RelationalConnectionConfig => sqlConnectionStringProvider.Value;

        /// <summary>
        /// Null until InitializeStore runs, so RecordEvent must not be called before it.
        /// </summary>
        protected IRawRelationalStore Store { get; private set; }

        protected IRawEventStore EventStore { get; private set; }

        protected string MasterKeyOutputPath => Path.Combine(Environment.CurrentDirectory, $"MasterKey-{timestamp}.txt");
        /// <summary>
        /// The report name uses the runtime type name, so the lost-key command writes
        /// LostMasterKeyCommand-&lt;timestamp&gt;.txt and the rotate command writes
        /// RotateMasterKeyCommand-&lt;timestamp&gt;.txt, both in the current working directory.
        /// </summary>
        protected string MasterKeyReportPath => Path.Combine(Environment.CurrentDirectory, $"{GetType().Name}-{timestamp}.txt");
        protected string CertificateOutputPath => Path.Combine(Environment.CurrentDirectory, $"CalvaDor-{timestamp}.pfx");

        /// <summary>
        /// True makes HandleMasterKeyAction call Rotate on each action; false makes it call Reset.
        /// </summary>
        protected abstract bool IsRotate { get; }

        protected async Task<IDisposable> AcquireMutex(CancellationToken cancellationToken)
        {
            // TryAcquire returns null when the lock cannot be taken, and that case becomes a
            // controlled failure instead of a wait. The caller keeps the returned handle for the
            // whole run and releases the lock by disposing it.
            var mutex = await RootLifetimeScope.Resolve<INonThrottledClusterWideMutex>()
                .TryAcquire("MasterKeyCommandExecution", cancellationToken);

            if (mutex == null)
            {
                throw new ControlledFailureException("Another master key command is already running.");
            }

            return mutex;
        }

        /// <summary>
        /// Both subclasses call this after selecting the new encryption mode and before running any
        /// action. It also initializes step packages before any action runs.
        /// </summary>
        protected async Task InitializeStore(CancellationToken cancellationToken)
        {
            Store = RootLifetimeScope.Resolve<IRawRelationalStore>();
            EventStore = RootLifetimeScope.Resolve<IRawEventStore>();
            await StepPackageInitializer.Initialize(cancellationToken);
        }

        /// <summary>
        /// Writes a single ConfigChanged event in its own transaction, named after the concrete
        /// command type, and commits it straight away.
        /// </summary>
        protected async Task RecordEvent(string message, CancellationToken cancellationToken)
        {
            using var trans = await Store.BeginTransactionAsync(GetType().Name, cancellationToken);
            await EventStore.StoreAsync(trans, Event.Build(EventCategory.ConfigChanged, null).Append(message), cancellationToken);
            await trans.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Returns true only when the schema needed an upgrade and the upgrade was applied, and
        /// false when the schema is already current. If an upgrade is needed but upgradeDatabase is
        /// false, it throws. Callers therefore see three outcomes: carry on, stop after upgrading,
        /// or fail.
        /// </summary>
        protected bool UpgradeDatabase(bool upgradeDatabase)
        {
            using var coordinator = DatabaseUpgradeCoordinatorFactory.BuildDefault(
                sqlConnectionStringProvider.Value.GetConnectionString(),
                upgradeScriptDependencies.Value);
            
            if (!coordinator.IsUpgradeRequired())
            {
                return false;
            }
            
            if (!upgradeDatabase)
            {
                throw new ControlledFailureException(
                    $"The database is not using the correct schema for {OctopusApplication.InformationalVersion}. This indicates you have downloaded a newer version of CalvaDor to perform the recovery. Please use the same version of CalvaDor to perform this recovery.  Otherwise you can run this command again adding the --upgradeDatabase argument to try upgrading the database, however this may fail if any of the upgrade scripts attempt to decrypt data encrypted with the missing Master Key.");
            }

            coordinator.Upgrade();
            return true;
        }

        /// <summary>
        /// Runs every registered master key action in one child scope, commits their shared write
        /// transaction once, and only then commits the files that filesystem actions staged. If any
        /// action or the commit throws, every filesystem action deletes its staged attachments and
        /// the exception is rethrown, so staged files are not kept without a database commit.
        /// </summary>
        protected async Task HandleMasterKeyActions(AbstractMasterKeyReport report, CancellationToken cancellationToken)
        {
            // 'Re-encrypt all' becomes the transaction name passed to
            // MasterKeyTransactionProvider. The scope is disposed asynchronously when the method
            // ends, after the staged files are committed.
            await using var lifetime = RootLifetimeScope.BeginLifetimeScope(builder => ConfigureChildLifetimeScope(builder, "Re-encrypt all"));

            var transactionProvider = lifetime.Resolve<IMasterKeyTransactionProvider>();
            // The enumerable is turned into a list so that the same action instances are both run
            // and filtered for filesystem actions.
            var actions = lifetime.Resolve<IEnumerable<IMasterKeyAction>>().ToList();
            var filesystemMasterKeyActions = actions.OfType<IFileSystemMasterKeyAction>().ToList();
            
            try
            {
                foreach (var action in actions)
                {
                    await HandleMasterKeyAction(action, report, cancellationToken);
                }

                // One commit covers every action, so an exception from any action skips the commit
                // for all of them.
                await transactionProvider.WriteTransaction.CommitAsync(cancellationToken);
            }
            catch
            {
                foreach (var fsAction in filesystemMasterKeyActions)
                {
                    await fsAction.DeleteStagedAttachments(cancellationToken);
                }
                
                throw;
            }
            
            // Runs only after the database commit has succeeded. A failure here is outside the
            // try, so staged files are not deleted and the database changes are already committed.
            foreach (var fsAction in filesystemMasterKeyActions)
            {
                await fsAction.CommitStagedAttachments(cancellationToken);
            }
        }

        /// <summary>
        /// Runs only ScrubPiiAction, and always calls Reset whatever IsRotate is, in its own scope
        /// with a transaction named 'Scrub PII'. Its results are recorded even when empty, unlike
        /// in HandleMasterKeyAction.
        /// </summary>
        protected async Task HandleScrubPiiAction(AbstractMasterKeyReport report, CancellationToken cancellationToken)
        {
            await using var lifetime = RootLifetimeScope.BeginLifetimeScope(builder => ConfigureChildLifetimeScope(builder, "Scrub PII"));
            var scrubPiiAction = lifetime.Resolve<ScrubPiiAction>();
            
            var results = await scrubPiiAction.Reset(cancellationToken);
            await lifetime.Resolve<IMasterKeyTransactionProvider>().WriteTransaction.CommitAsync(cancellationToken);
            
            report.RecordResult(results);
        }

        private async Task HandleMasterKeyAction(
            IMasterKeyAction action,
            AbstractMasterKeyReport report,
            CancellationToken cancellationToken)
        {
            var results = IsRotate
                ? await action.Rotate(cancellationToken)
                : await action.Reset(cancellationToken);

            // Results with no rotations and no errors are left out, so the report lists only
            // actions that changed data or failed.
            if (!results.Rotations.Any() && !results.Errors.Any())
            {
                return;
            }

            report.RecordResult(results);
        }

        /// <summary>
        /// SingleInstance in a child-scope builder means one instance per scope. Every action
        /// resolved from that scope therefore runs as the system runner principal, sees the
        /// definition for all partitions, and shares the same transaction provider and its write
        /// transaction, which carries actionName.
        /// </summary>
        static void ConfigureChildLifetimeScope(ContainerBuilder builder, string actionName)
        {
            builder.Register(ctx => ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                .As<IOctopusPrincipalInternal>()
                .SingleInstance();
            builder.Register(_ => SpacePartitionsDefinition.AllPartitions())
                .As<SpacePartitionsDefinition>()
                .SingleInstance();
            builder.Register(ctx => new MasterKeyTransactionProvider(ctx.Resolve<IRawRelationalStore>(), actionName))
                .As<IMasterKeyTransactionProvider>()
                .SingleInstance();
            builder.RegisterType<ExtensibilityMasterKeyActionExtensionConfigurationDocumentStore>()
                .As<IMasterKeyActionExtensionConfigurationDocumentStore>()
                .SingleInstance();
        }
    }
}
