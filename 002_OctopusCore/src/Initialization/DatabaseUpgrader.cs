/*
 * Runs the SQL Server schema upgrade in three stages using DbUp, plus separate always-run script
 * sets and a fast-initialisation path. Upgrade runs pre-upgrade scripts without a transaction or
 * journal, then schema scripts in a single transaction journaled to the SchemaVersions table, then
 * post-upgrade scripts without a transaction or journal. Each stage builds its own engine through
 * BuildUpgradeEngine, which swaps in a nested script executor. That executor checks each command's
 * transaction against the engine's mode and records finished scripts through the same command
 * factory. Every script it runs is timed by a log wrapper that prints a "still working" message
 * when the log has been quiet for a whole interval. Separate entry points check for other online
 * nodes, check the recorded history against known script names, and describe the planned scripts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DbUp;
using DbUp.Builder;
using DbUp.Engine;
using DbUp.Engine.Output;
using DbUp.Engine.Transactions;
using DbUp.Helpers;
using DbUp.Support;
using DbUp.SqlServer;
using Microsoft.Data.SqlClient;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.Upgraders;
using Serilog;

namespace Octopus.Core.Initialization
{
    public class DatabaseUpgrader
    {
        /// <summary>
        /// Journal table name used by BuildUpgradeEngine. CheckUpgradeHistoryForUnknownScripts
        /// writes the same name directly into its SQL, so a change here must be made there too.
        /// </summary>
        public static readonly string SchemaVersionsTableName = "SchemaVersions";
        /// <summary>
        /// Holds the caller's connection string after SetConnectionStringOptions has added MARS and
        /// a five-minute connect timeout. Every connection and engine in this class uses it.
        /// </summary>
        readonly string connectionString;

        readonly IDatabaseUpgradeScripts databaseUpgradeScripts;
        readonly ILogger logger;
        /// <summary>
        /// Null lets StillWorkingUpgradeLogWrapper fall back to its one-minute default.
        /// </summary>
        readonly TimeSpan? stillWorkingMessageInterval;
        readonly SchemaVersionsValidator schemaVersionsValidator;

        public DatabaseUpgrader(
            string connectionString,
            IDatabaseUpgradeScripts customUpgradeScripts,
            SchemaVersionsValidator schemaVersionsValidator,
            ILogger logger,
            TimeSpan? stillWorkingMessageInterval = null)
        {
            // The options are applied once here, so connections opened directly and connections
            // opened by DbUp get the same settings.
            this.connectionString = SetConnectionStringOptions(connectionString);
            this.logger = logger;
            databaseUpgradeScripts = customUpgradeScripts;
            this.schemaVersionsValidator = schemaVersionsValidator;
            this.stillWorkingMessageInterval = stillWorkingMessageInterval;
        }

        public bool IsUpgradeRequired()
        {
            // Only schema scripts are checked, against the SchemaVersions journal; pre- and
            // post-upgrade scripts do not make an upgrade required. The trace log keeps this check
            // out of the user-facing log.
            var scripts = GetScriptsToExecute(databaseUpgradeScripts.SchemaUpgradeScripts);
            if (scripts.Count > 0)
                return true;

            return false;
        }

        List<SqlScript> GetScriptsToExecute(IScriptProvider scriptProvider)
        {
            // Built with no customisation, so the engine uses the default SchemaVersions journal.
            // The list holds the scripts in that provider whose names are not yet recorded there.
            var engine = BuildUpgradeEngine(connectionString, scriptProvider, new TraceUpgradeLog());

            var scriptsToExecute = engine.GetScriptsToExecute();
            return scriptsToExecute;
        }

        public void Upgrade()
        {
            // The order matters: a failing stage throws, so later stages never run. A pre-upgrade
            // failure stops the schema transaction from starting.
            RunPreSchemaUpgradeScripts();
            RunSchemaUpgradeScripts();
            RunPostSchemaUpgradeScripts();
        }

        public void EnsureAllNodesAreOffline()
        {
            logger.Information("Making sure all nodes are stopped before upgrading...");
            var logAdapter = new DatabaseUpgraderLogAdapter(logger);

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Don't hold any transaction state open while waiting to detect a node
                using (var command = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection))
                    command.ExecuteNonQuery();

                // On an older or empty database the node tables may not match what the checker
                // expects, and the method returns without checking.
                if (!DatabaseUpgradeMultiNodeChecker.SchemaIsCompatible(connection))
                    // The Nodes table might not even exist at the moment, so there's clearly no chance of conflict
                    return;

                var activeNodes = DatabaseUpgradeMultiNodeChecker.GetOnlineNodeNames(connection);

                static string GetOnlineNodesFormattedMessage(string[] onlineNodes)
                {
                    return string.Join(", ", onlineNodes);
                }

                if (activeNodes.Any())
                {
                    // The plural is chosen by count: one node gives "instance", two or more give
                    // "instances", and the names are comma-separated.
                    logAdapter.LogError($"Detected instance{(activeNodes.Length == 1 ? "" : "s")} connected to this database ({GetOnlineNodesFormattedMessage(activeNodes)}). " +
                                        "All nodes must be shut down before proceeding with database upgrade. If a process exited uncleanly it may take a couple minutes before its offline status can be detected.");
                    // Throwing here stops the caller before any script runs, because at least one
                    // other node was reported online.
                    throw new ControlledFailureException("Could not guarantee there are no other instances of CalvaDor running connected to this database. Upgrading without first shutting down all other nodes may leave your database in an inconsistent state.");
                }
            }
        }

        public void FastInit(CancellationToken cancellationToken = default)
        {
            // Cancellation is checked before any work, again after connecting, and before each
            // batch, so a cancel stops the run only between batches.
            cancellationToken.ThrowIfCancellationRequested();

            // A provider with no fast-init script returns null, and that is turned into
            // NotSupportedException.
            var sql = databaseUpgradeScripts.GetFastInitScript() ?? throw new NotSupportedException("The underlying provider does not support FastInit");

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection))
                    command.ExecuteNonQuery();

                cancellationToken.ThrowIfCancellationRequested();

                var commands = new List<string>();

                // The script is split on GO separators into batches, because GO is not T-SQL and
                // cannot be sent to the server. Three GO-separated blocks become three commands.
                using (var reader = new SqlCommandReader(sql, "GO", true))
                    reader.ReadAllCommands(commands.Add);

                Log.Information("FastInit; about to execute {CommandCount} commands", commands.Count);
                var count = 0;
                // The batches run one by one on the same connection with no transaction. A failure
                // part-way leaves the earlier batches applied.
                foreach (var c in commands)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = c;
                        command.ExecuteNonQuery();
                        Log.Verbose("FastInit; executed {CommandCount} commands", ++count);
                    }
                }

                Log.Information("FastInit; Complete");
            }
        }

        public void RunAlwaysRunPostScripts()
        {
            logger.Information("Executing always run post scripts...");
            using (var operation = logger.BeginTimedOperation("Always-run post scripts"))
            {
                // Always-run scripts use NullJournal, so nothing is recorded and they run again on
                // every call. They run without a transaction. Upgrade does not call this method,
                // so the caller must invoke it separately.
                var result = BuildUpgradeEngine(connectionString,
                        databaseUpgradeScripts.AlwaysRunPostUpgradeScripts,
                        new DatabaseUpgraderLogAdapter(logger),
                        stillWorkingMessageInterval,
                        builder => builder.WithoutTransaction().JournalTo(new NullJournal()))
                    .PerformUpgrade();

                if (!result.Successful)
                {
                    var controlledFailureException = new ControlledFailureException(
                        $"Failed running always run post scripts. This may leave your database in an inconsistent state. Please contact support@vendor.example as soon as possible and we will help you get up and going. {result.Error.PrettyPrint()}{Environment.NewLine}Logs:{Environment.NewLine}{new DatabaseUpgraderLogAdapter(logger).GetLog()}",
                        result.Error);
                    // The timed operation is abandoned with the same exception that is then
                    // thrown, so the timing log shows the failure.
                    operation.Abandon(controlledFailureException);
                    throw controlledFailureException;
                }

                // Reached only when every script succeeded, which closes the timed operation as
                // successful.
                operation.Complete(null);
            }
        }

        public void RunAlwaysRunPreScripts()
        {
            logger.Information("Executing always run pre scripts...");
            using (var operation = logger.BeginTimedOperation("Always-run pre scripts"))
            {
                // Mirrors RunAlwaysRunPostScripts, with the pre-script provider and its own
                // timed-operation name.
                var result = BuildUpgradeEngine(connectionString,
                        databaseUpgradeScripts.AlwaysRunPreUpgradeScripts,
                        new DatabaseUpgraderLogAdapter(logger),
                        stillWorkingMessageInterval,
                        builder => builder.WithoutTransaction().JournalTo(new NullJournal()))
                    .PerformUpgrade();

                if (!result.Successful)
                {
                    var controlledFailureException = new ControlledFailureException(
                        $"Failed running always run pre scripts. This may leave your database in an inconsistent state. Please contact support@vendor.example as soon as possible and we will help you get up and going. {result.Error.PrettyPrint()}{Environment.NewLine}Logs:{Environment.NewLine}{new DatabaseUpgraderLogAdapter(logger).GetLog()}",
                        result.Error);
                    operation.Abandon(controlledFailureException);
                    throw controlledFailureException;
                }

                operation.Complete(null);
            }
        }

        /// <summary>
        /// Builds a three-section text listing the names of pending scripts for each stage, in the
        /// order Upgrade runs them. An empty stage gets a "No ... scripts are required" line. Each
        /// section calls GetScriptsToExecute, which checks against the SchemaVersions journal for
        /// every provider.
        /// </summary>
        public string BuildExecutionPlanDescription()
        {
            var builder = new StringBuilder();

            builder.AppendLine($"Planned pre-upgrade scripts (non-transactional):");
            var preUpgradeScripts = GetScriptsToExecute(databaseUpgradeScripts.PreUpgradeScripts);
            if (preUpgradeScripts.Any())
            {
                foreach (var script in preUpgradeScripts)
                {
                    builder.AppendLine($"  - {script.Name}");
                }
            }
            else
            {
                builder.AppendLine($"  - No pre-upgrade scripts are required");
            }

            builder.AppendLine();
            builder.AppendLine($"Planned schema upgrade scripts (single transaction for all scripts):");
            var schemaUpgradeScripts = GetScriptsToExecute(databaseUpgradeScripts.SchemaUpgradeScripts);
            if (schemaUpgradeScripts.Any())
            {
                foreach (var script in schemaUpgradeScripts)
                {
                    builder.AppendLine($"  - {script.Name}");
                }
            }
            else
            {
                builder.AppendLine($"  - No schema upgrade scripts are required");
            }

            builder.AppendLine();
            builder.AppendLine($"Planned post-upgrade scripts (non-transactional):");
            var postUpgradeScripts = GetScriptsToExecute(databaseUpgradeScripts.PostUpgradeScripts);
            if (postUpgradeScripts.Any())
            {
                foreach (var script in postUpgradeScripts)
                {
                    builder.AppendLine($"  - {script.Name}");
                }
            }
            else
            {
                builder.AppendLine($"  - No post-upgrade scripts are required");
            }
            return builder.ToString();
        }

        void RunPreSchemaUpgradeScripts()
        {
            logger.Information("Executing pre-upgrade scripts...");
            // No transaction and NullJournal: each pre-upgrade script is committed as it runs, and
            // nothing is recorded in SchemaVersions.
            var result = BuildUpgradeEngine(connectionString,
                    databaseUpgradeScripts.PreUpgradeScripts,
                    new DatabaseUpgraderLogAdapter(logger),
                    stillWorkingMessageInterval,
                    builder => builder.WithoutTransaction().JournalTo(new NullJournal()))
                .PerformUpgrade();

            if (!result.Successful)
            {
                throw new ControlledFailureException(
                    $"Failed running pre-upgrade scripts. This may leave your database in an inconsistent state. Please contact support@vendor.example as soon as possible and we will help you get up and going. {result.Error.PrettyPrint()}{Environment.NewLine}Logs:{Environment.NewLine}{new DatabaseUpgraderLogAdapter(logger).GetLog()}",
                    result.Error);
            }
        }

        void RunSchemaUpgradeScripts()
        {
            logger.Information("Executing schema upgrade scripts...");
            // The adapter is kept in a variable because its collected log is added to the failure
            // report.
            var upgradeAdapter = new DatabaseUpgraderLogAdapter(logger);
            var result = BuildUpgradeEngine(connectionString,
                    databaseUpgradeScripts.SchemaUpgradeScripts,
                    upgradeAdapter,
                    stillWorkingMessageInterval,
                    builder =>
                    {
                        // All schema scripts and their journal entries share one transaction. A
                        // failure rolls back every script in this run, which is why the message
                        // below can say no data was changed.
                        builder.WithTransaction();
                    })
                .PerformUpgrade();

            if (!result.Successful)
            {
                // The report contains the error, the log collected during the run, and two
                // recovery options. It is thrown as a single ControlledFailureException.
                var builder = new StringBuilder();
                builder.AppendLine(
                    "We encountered an error during the schema upgrade. The schema upgrade was stopped and rolled back. Don't worry, this means we haven't made any changes to your data, and you should be able to get back up and running quickly.");
                builder.AppendLine("Here is the summary of the problems we encountered:");
                builder.AppendLine("-----------------------------------------");
                builder.AppendLine(result.Error.PrettyPrint());
                builder.AppendLine("-----------------------------------------");
                builder.AppendLine(upgradeAdapter.GetLog());
                builder.AppendLine("-----------------------------------------");
                builder.AppendLine("You have two options from this point:");
                builder.AppendLine(
                    "  OPTION 1: Re-run the installer for the version of CalvaDor you were using just before trying this upgrade. Your data hasn't been changed and everything will go back to how it was beforehand. Please send this log to support@vendor.example and we will work with you to get you upgraded.");
                builder.AppendLine(
                    $"  OPTION 2: If you know what the problem is and how to fix it, please fix the problem and then try the upgrade again by running {OctopusApplication.EntryExecutable} database --upgrade");

                throw new ControlledFailureException(builder.ToString());
            }
        }

        /// <summary>
        /// Builds an engine for one script provider. The engine targets the dbo schema, journals to
        /// SchemaVersions, and exposes a databaseName variable. customize runs last, so callers can
        /// change the transaction mode and replace the journal.
        /// </summary>
        static UpgradeEngine BuildUpgradeEngine(string connectionString,
            IScriptProvider scriptProvider,
            IUpgradeLog upgradeLog,
            TimeSpan? stillWorkingMessageInterval = null,
            Action<UpgradeEngineBuilder>? customize = null)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
            // InitialCatalog becomes the databaseName variable, which scripts can reference
            // through DbUp variable substitution.
            var databaseName = connectionStringBuilder.InitialCatalog;
            var schema = "dbo";

            var builder = DeployChanges.To
                .SqlDatabase(connectionString, schema)
                .JournalToSqlTable(schema, SchemaVersionsTableName)
                .WithScripts(scriptProvider)
                .WithVariable("databaseName", databaseName)
                .LogScriptOutput()
                .LogTo(upgradeLog);

            builder.Configure(
                config =>
                {
                    // The lambdas read config when a script runs, not when the engine is built. So
                    // the executor sees the journal and connection manager left in place after
                    // customize, such as a NullJournal.
                    config.ScriptExecutor = new OctopusUpgradeScriptExecutor(() => config.ConnectionManager, new StillWorkingUpgradeLogWrapper(config.Log, stillWorkingMessageInterval), schema, () => config.VariablesEnabled,
                        config.ScriptPreprocessors, () => config.Journal);
                });

            // The timeout is set to int.MaxValue seconds so long-running scripts are not cut off
            // by a short command timeout.
            builder.WithExecutionTimeout(TimeSpan.FromSeconds(int.MaxValue));

            // Invoked after the defaults are set, so settings made here take precedence over them.
            customize?.Invoke(builder);
            return builder.Build();
        }

        static string SetConnectionStringOptions(string connectionString)
        {
            // MARS is enabled, and ConnectTimeout is set in seconds: five minutes converts to 300.
            return new SqlConnectionStringBuilder(connectionString)
            {
                MultipleActiveResultSets = true,
                ConnectTimeout = (int)TimeSpan.FromMinutes(5).TotalSeconds
            }.ToString();
        }

        void RunPostSchemaUpgradeScripts()
        {
            logger.Information("Executing post-upgrade scripts...");
            // Same settings as the pre-upgrade stage: each script commits on its own and none is
            // journaled.
            var result = BuildUpgradeEngine(connectionString,
                    databaseUpgradeScripts.PostUpgradeScripts,
                    new DatabaseUpgraderLogAdapter(logger),
                    stillWorkingMessageInterval,
                    builder => builder.WithoutTransaction().JournalTo(new NullJournal()))
                .PerformUpgrade();

            if (!result.Successful)
            {
                throw new ControlledFailureException(
                    $"Failed running post-upgrade scripts. This may leave your database in an inconsistent state. Please contact support@vendor.example as soon as possible and we will help get you up and going. {result.Error.PrettyPrint()}{Environment.NewLine}Logs:{Environment.NewLine}{new DatabaseUpgraderLogAdapter(logger).GetLog()}",
                    result.Error);
            }
        }

        public void CheckUpgradeHistoryForUnknownScripts()
        {
            logger.Information("Checking database schema upgrade history...");
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED", connection))
                    command.ExecuteNonQuery();

                // The executor creates its commands on this already-open READ COMMITTED
                // connection.
                var executor = new DbCommandExecutor(() => connection.CreateCommand());

                // Returns null when dbo.SchemaVersions does not exist, such as on a new database.
                // In that case there is no history to check and the method returns.
                var tableExistsResult = executor.ExecuteScalar<string>(@"SELECT [name] FROM sys.tables WHERE [name] = 'SchemaVersions' AND [schema_id] = SCHEMA_ID('dbo')");

                if (tableExistsResult == null)
                    return;

                // Only journal entries whose names do not end in .cs or .sql are read. These are
                // the entries compared against the known upgrade scripts.
                var scriptNames = executor
                    .Stream(@"SELECT [ScriptName] FROM [SchemaVersions] WHERE [ScriptName] NOT LIKE '%.cs' AND [ScriptName] NOT LIKE '%.sql'", r => (string)r[0])
                    .ToArray();

                // Null is passed as the connection manager. Only scripts of type UpgradeScript are
                // kept for comparison.
                var result = databaseUpgradeScripts.SchemaUpgradeScripts
                    .GetScripts(null)
                    .OfType<UpgradeScript>()
                    .ToArray();

                // The validator receives the known scripts and the recorded names, and throws if
                // the recorded history is not what it expects.
                schemaVersionsValidator.ThrowIfSchemaUnexpected(result, scriptNames);
            }
        }

        /// <summary>
        /// Replaces DbUp's SQL executor so that .NET command scripts and T-SQL scripts run through
        /// the same journal and transaction handling, with per-script "still working" timing.
        /// </summary>
        class OctopusUpgradeScriptExecutor : SqlScriptExecutor
        {
            /// <summary>
            /// The factories are called on each Execute, so each run uses the connection manager
            /// and journal the engine has at that moment.
            /// </summary>
            readonly Func<IConnectionManager> connectionManagerFactory;
            readonly StillWorkingUpgradeLogWrapper log;
            readonly Func<IJournal> journalFactory;

            public OctopusUpgradeScriptExecutor(Func<IConnectionManager> connectionManagerFactory, StillWorkingUpgradeLogWrapper log, string schema, Func<bool> variablesEnabled, IEnumerable<IScriptPreprocessor> scriptPreprocessors, Func<IJournal> journalFactory)
                : base(connectionManagerFactory, () => log, schema, variablesEnabled, scriptPreprocessors, journalFactory)
            {
                this.connectionManagerFactory = connectionManagerFactory;
                this.log = log;
                this.journalFactory = journalFactory;
            }

            /// <summary>
            /// Wraps every command a script creates. A transactional mode with no transaction on
            /// the command throws, and NoTransaction with a transaction on the command also throws.
            /// The engine's execution timeout is then applied if one is set.
            /// </summary>
            IDbCommand CreateAndConfigureDbCommand(Func<IDbCommand> commandFactory, TransactionMode transactionMode)
            {
                var cmd = commandFactory();

                switch (transactionMode)
                {
                    case not TransactionMode.NoTransaction when cmd.Transaction == null:
                        throw new Exception(
                            $"The transaction mode for this upgrade is {transactionMode} but the database command is not executing within a transaction.");
                    case TransactionMode.NoTransaction when cmd.Transaction != null:
                        throw new Exception(
                            $"The transaction mode for this upgrade is {transactionMode} but the database command is executing within a transaction.");
                }

                if (ExecutionTimeoutSeconds != null)
                {
                    cmd.CommandTimeout = ExecutionTimeoutSeconds.Value;
                }

                return cmd;
            }

            public override void Execute(SqlScript script, IDictionary<string, string> variables)
            {
                // The connection manager and journal are resolved on each call and passed down to
                // both script paths.
                var connectionManager = connectionManagerFactory();
                var journal = journalFactory();

                try
                {
                    // The timer starts before the first log message. The message logged right
                    // after it restarts the quiet-time stopwatch, so the "still working" count
                    // starts from this script's start.
                    log.Start();
                    // Scripts implementing IDbCommandUpgradeScript run as .NET code. Every other
                    // script is treated as T-SQL text.
                    if (script is IDbCommandUpgradeScript upgradeScript)
                        ExecuteDbCommandUpgradeScript(connectionManager, journal, log, upgradeScript);
                    else
                        ExecuteTransactSqlUpgradeScript(connectionManager, journal, log, script, variables);
                }
                finally
                {
                    // Stopping in finally disposes the timer even when the script throws, so no
                    // "still working" messages continue after a failure.
                    log.Stop();
                }
            }

            void ExecuteDbCommandUpgradeScript(IConnectionManager connectionManager, IJournal journal, IUpgradeLog log, IDbCommandUpgradeScript upgradeScript)
            {
                log.LogInformation("Executing .NET Database Server script '{0}'", upgradeScript.Name);

                try
                {
                    connectionManager.ExecuteCommandsWithManagedConnection(commandFactory =>
                    {
                        IDbCommand CreateConfiguredDbCommand() => CreateAndConfigureDbCommand(commandFactory, connectionManager.TransactionMode);

                        // The journal table is checked and the executed script is recorded through
                        // the same checked factory as the script itself. In transactional mode the
                        // journal entry commits or rolls back together with the script.
                        journal.EnsureTableExistsAndIsLatestVersion(CreateConfiguredDbCommand);

                        upgradeScript.Execute(CreateConfiguredDbCommand, log);

                        // The double cast is needed because IDbCommandUpgradeScript is not
                        // statically a SqlScript. The journal needs a SqlScript to record the
                        // name.
                        journal.StoreExecutedScript((SqlScript)(object)upgradeScript, CreateConfiguredDbCommand);
                    });
                }
                catch (SqlException ex)
                {
                    // Failed SQL from a .NET script is logged with server line, procedure and
                    // error number, then rethrown so the engine reports the failure.
                    log.LogError(
                        $"SQLException has occurred in one of the SQL commands executed by this .NET script: '{upgradeScript.Name}'. The stack trace will show you how to find the specific SQL command being executed at the time. Line: {ex.LineNumber}; Procedure: {ex.Procedure}; Error Number: {ex.Number}; Message: {ex.Message}");
                    throw;
                }
            }

            void ExecuteTransactSqlUpgradeScript(IConnectionManager connectionManager, IJournal journal, IUpgradeLog log, SqlScript script, IDictionary<string, string> variables)
            {
                log.LogInformation("Executing TSQL Database Server script '{0}'", script.Name);
                // Variables such as databaseName are substituted before the script is split into
                // statements.
                var scriptContents = PreprocessScriptContents(script, variables);
                // The connection manager splits the text into separate statements before any of
                // them run.
                var scriptStatementsToExecute = connectionManager.SplitScriptIntoCommands(scriptContents);

                connectionManager.ExecuteCommandsWithManagedConnection(commandFactory =>
                {
                    IDbCommand CreateConfiguredDbCommand() => CreateAndConfigureDbCommand(commandFactory, connectionManager.TransactionMode);

                    journal.EnsureTableExistsAndIsLatestVersion(CreateConfiguredDbCommand);

                    // i numbers statements from zero, so "statement #0" in an error is the first
                    // statement.
                    var i = 0;
                    foreach (var commandText in scriptStatementsToExecute)
                    {
                        try
                        {
                            using (var executableCommand = CreateConfiguredDbCommand())
                            {
                                executableCommand.CommandText = commandText;

                                ExecuteStatement(executableCommand, connectionManager.IsScriptOutputLogged);
                            }
                        }
                        catch (SqlException ex)
                        {
                            var scriptExcerpt = Regex.Split(commandText, "\r\n|\r|\n").ElementAtOrDefault(ex.LineNumber - 1);
                            log.LogError(
                                $"SQLException has occurred in statement #{i} of this TSQL script: '{script.Name}'; Line: {ex.LineNumber}; Procedure: {ex.Procedure}; Error Number: {ex.Number}; Excerpt: '{scriptExcerpt}'; Message: {ex.Message}");
                            throw;
                        }

                        i++;
                    }

                    // Recorded only after every statement succeeds. A failed script therefore has
                    // no journal entry and is run again on the next attempt.
                    journal.StoreExecutedScript(script, CreateConfiguredDbCommand);
                });
            }

            void ExecuteStatement(IDbCommand command, bool isScriptOutputLogged)
            {
                // When output logging is on, the statement runs through the base class's
                // output-logging call; otherwise it runs as a plain non-query.
                if (isScriptOutputLogged)
                {
                    ExecuteAndLogOutput(command);
                    return;
                }

                ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Forwards all log calls to the engine's log and runs a timer while a script executes.
        /// Each forwarded call restarts the quiet-time stopwatch.
        /// </summary>
        class StillWorkingUpgradeLogWrapper : IUpgradeLog
        {
            static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(1);
            readonly Stopwatch lastLogMessageStopwatch = new Stopwatch();

            readonly Stopwatch lifetimeStopwatch = new Stopwatch();
            readonly IUpgradeLog targetLog;
            readonly TimeSpan interval;
            /// <summary>
            /// Null while stopped. Start returns early when a timer exists, so calling Start twice
            /// never makes two timers.
            /// </summary>
            Timer? timer;

            public StillWorkingUpgradeLogWrapper(IUpgradeLog targetLog, TimeSpan? stillWorkingMessageInterval = null)
            {
                this.targetLog = targetLog ?? throw new ArgumentNullException(nameof(targetLog));
                interval = stillWorkingMessageInterval ?? DefaultInterval;
            }

            public void Start()
            {
                if (timer is not null)
                    return;
                lifetimeStopwatch.Restart();
                lastLogMessageStopwatch.Start();
                // The first tick fires one interval after Start, then repeats every interval until
                // Stop disposes the timer.
                timer = new Timer(Tick, null, interval, interval);
            }

            public void Stop()
            {
                lifetimeStopwatch.Stop();
                lastLogMessageStopwatch.Stop();
                timer?.Dispose();
                timer = null;
            }

            void Tick(object? state)
            {
                // A message is written only when nothing was logged for a whole interval. With a
                // one-minute interval and a log call at 0:30, the tick at 1:00 sees 30 seconds and
                // stays silent. The tick at 2:00 sees 1:30 and reports about two minutes of total
                // run time.
                if (lastLogMessageStopwatch.Elapsed >= interval)
                    targetLog.LogInformation("Still working after " + lifetimeStopwatch.Elapsed.FriendlyDuration() + "...");
            }

            public void LogTrace(string format, params object[] args)
            {
                // Every forwarding method below restarts the quiet-time stopwatch first, so
                // regular script output suppresses the "still working" messages.
                lastLogMessageStopwatch.Restart();
                targetLog.LogTrace(format, args);
            }

            public void LogDebug(string format, params object[] args)
            {
                lastLogMessageStopwatch.Restart();
                targetLog.LogDebug(format, args);
            }

            public void LogInformation(string format, params object[] args)
            {
                lastLogMessageStopwatch.Restart();
                targetLog.LogInformation(format, args);
            }

            public void LogWarning(string format, params object[] args)
            {
                lastLogMessageStopwatch.Restart();
                targetLog.LogWarning(format, args);
            }

            public void LogError(string format, params object[] args)
            {
                lastLogMessageStopwatch.Restart();
                targetLog.LogError(format, args);
            }

            public void LogError(Exception ex, string format, params object[] args)
            {
                lastLogMessageStopwatch.Restart();
                targetLog.LogError(ex, format, args);
            }
        }
    }
}
