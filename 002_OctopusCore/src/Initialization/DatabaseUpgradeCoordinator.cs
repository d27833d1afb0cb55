/*
 * Runs a database schema upgrade as one serialised sequence under a cluster-wide mutex. The
 * sequence is: pre-conditions, always-run pre scripts, a check of the upgrade history, the
 * versioned upgrade if one is needed, always-run post scripts, then index rebuilding after a
 * completed upgrade. Pre-condition failures stop the sequence with a ControlledFailureException
 * that lists every result. A static flag can bypass everything and return Skipped. FastInit and
 * IsUpgradeRequired simply delegate to the DatabaseUpgrader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Initialization.BuiltIn;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.Shared;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Initialization
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class DatabaseUpgradeCoordinator : IDatabaseUpgradeCoordinator
    {
        /// <summary>
        /// Process-wide and mutable. It must be set before Upgrade is called, and when true,
        /// Upgrade returns without taking the mutex or touching the database.
        /// </summary>
        public static bool SkipDatabaseSchemaUpgradeCheck;
        internal const string WaitMessage = "The database upgrade is already running elsewhere. Please wait...";
        internal const string StartingCheckMessage = "Checking to see if database schema upgrade is required...";
        internal const string FinishMessage = "Database schema upgrade completed";
        const string BigHR = "====================================================================================";
        readonly ILogger logger;
        readonly ISqlConnectionStringProvider connectionStringProvider;
        readonly IReadOnlyCollection<IDatabaseUpgradePreCondition> preConditions;
        readonly DatabaseUpgrader databaseUpgrader;
        readonly IDatabaseUpgradeIndexMaintainer databaseUpgradeIndexMaintainer;
        /// <summary>
        /// When true, index maintenance is assumed to happen online, so no rebuild follows an
        /// upgrade.
        /// </summary>
        readonly bool indexMaintenanceEnabled;
        readonly INonThrottledClusterWideMutex nonThrottledClusterWideMutex;

        internal DatabaseUpgradeCoordinator(
            ILogger logger,
            ISqlConnectionStringProvider connectionStringProvider,
            IEnumerable<IDatabaseUpgradePreCondition> preConditions,
            DatabaseUpgrader databaseUpgrader,
            IDatabaseUpgradeIndexMaintainer databaseUpgradeIndexMaintainer,
            bool indexMaintenanceEnabled,
            INonThrottledClusterWideMutex nonThrottledClusterWideMutex)
        {
            this.logger = logger;
            this.connectionStringProvider = connectionStringProvider;
            // Sorted by type name so pre-conditions run and report in a fixed order whatever their
            // registration order. Materialising the sequence once means every Upgrade call reuses
            // the same instances.
            this.preConditions = preConditions.OrderBy(pre => pre.GetType().Name).ToArray();
            this.databaseUpgrader = databaseUpgrader;
            this.databaseUpgradeIndexMaintainer = databaseUpgradeIndexMaintainer;
            this.indexMaintenanceEnabled = indexMaintenanceEnabled;
            this.nonThrottledClusterWideMutex = nonThrottledClusterWideMutex;
        }

        public bool IsUpgradeRequired()
        {
            return databaseUpgrader.IsUpgradeRequired();
        }

        public void FastInit(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Complete is reached only if FastInit returns without throwing.
            using (var operation = logger.BeginTimedOperation("Database fastinit"))
            {
                databaseUpgrader.FastInit(cancellationToken);
                operation.Complete();
            }
        }

        public DatabaseUpgradeResult Upgrade(CancellationToken cancellationToken = default(CancellationToken))
        {
            if (SkipDatabaseSchemaUpgradeCheck)
            {
                logger.Information("Skipping database schema upgrade checks. Be warned that the schema may be out of sync with that expected by the Server.");
                return DatabaseUpgradeResult.Skipped;
            }

            logger.Information("Making sure it's safe to upgrade the database schema...");
            // The mutex named "DatabaseUpgrader" keeps upgrades on different nodes from
            // overlapping. AsSync waits for it here, and both usings dispose even when a step
            // throws.
            using (var operation = logger.BeginTimedOperation("Database upgrade"))
            using (nonThrottledClusterWideMutex.Acquire("DatabaseUpgrader", cancellationToken).AsSync())
            {
                // Checked after the possibly long wait for the mutex. Apart from index
                // maintenance, no later step receives the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Pre-conditions run before any script, so a failing one throws before this method
                // executes any script.
                RunPreconditions();

                databaseUpgrader.RunAlwaysRunPreScripts();

                // Runs before the upgrade decision so the history check happens whether or not
                // versioned scripts are pending.
                databaseUpgrader.CheckUpgradeHistoryForUnknownScripts();

                var result = TimedDatabaseUpgrade();

                // Post scripts run for both NotRequired and Completed results, because only an
                // exception skips them.
                databaseUpgrader.RunAlwaysRunPostScripts();

                PerformDatabaseMaintenance(result, cancellationToken);
                operation.Complete();
                return result;
            }
        }

        void PerformDatabaseMaintenance(DatabaseUpgradeResult databaseUpgradeResult, CancellationToken cancellationToken)
        {
            // Only a Completed upgrade leads to maintenance; NotRequired returns here.
            if (databaseUpgradeResult != DatabaseUpgradeResult.Completed)
            {
                return;
            }

            if (indexMaintenanceEnabled)
            {
                logger.Verbose("Index rebuilding done online. Skipping maintenance during upgrade.");
            }
            else
            {
                databaseUpgradeIndexMaintainer.RebuildIndexes(cancellationToken).AsSync();
            }
        }

        DatabaseUpgradeResult TimedDatabaseUpgrade()
        {
            logger.Information(StartingCheckMessage);

            if (!databaseUpgrader.IsUpgradeRequired())
            {
                logger.Information("Database already has the expected schema. No changes are required.");
                return DatabaseUpgradeResult.NotRequired;
            }

            // Header and separator lines are built first so the plan appears between two rules in
            // a single log event.
            var messageSb = new StringBuilder(BigHR).AppendLine().Append("Database schema changes are required. Execution plan:").AppendLine()
                .Append(BigHR).AppendLine();

            // The ":l" format tells Serilog to render the plan string as-is, without quotes.
            logger.Information(messageSb.ToString() + "{ExecutionPlan:l}", databaseUpgrader.BuildExecutionPlanDescription());

            // Reached only when an upgrade is required, immediately before any versioned script
            // runs.
            databaseUpgrader.EnsureAllNodesAreOffline();

            // A raw timestamp; Stopwatch.GetElapsedTime converts it to a TimeSpan after the
            // upgrade.
            var sw = Stopwatch.GetTimestamp();

            logger.Information("Starting database schema upgrade...");

            databaseUpgrader.Upgrade();

            logger.Information("Database schema upgrade completed taking {Elapsed:l}" + Environment.NewLine + BigHR, Stopwatch.GetElapsedTime(sw).FriendlyDuration());

            return DatabaseUpgradeResult.Completed;
        }

        void RunPreconditions()
        {
            logger.Information("Ensuring pre-conditions for upgrading the database are satisfied...");

            // Evaluated once and passed to every pre-condition, so they all see the same answer.
            var isUpgradeRequired = IsUpgradeRequired();

            // ToArray forces every pre-condition to run even after one fails, so the log and the
            // exception report all results, not just the first failure.
            var results = preConditions
                .Select(pre =>
                {
                    var passed = pre.TryEnsurePreConditionIsSatisfied(isUpgradeRequired, out var message);
                    return new
                    {
                        // Redundant, but hopefully makes the filtering expression easier to read below
                        Passed = passed,
                        Failed = !passed,
                        Message = message
                    };
                }).ToArray();

            foreach (var result in results)
            {
                logger.Information("- {Status:l}: {Message:l}",
                    result.Passed ? "PASS" : "FAIL",
                    result.Message);
            }

            // A single failure aborts the upgrade. The exception message repeats every PASS and
            // FAIL line followed by recovery steps.
            if (results.Any(result => result.Failed))
            {
                var messageBuilder = new StringBuilder();

                messageBuilder.AppendLine("One of the pre-conditions to safely upgrade your database has failed, and the upgrade cannot continue.");
                foreach (var result in results)
                {
                    messageBuilder.AppendLine(result.Passed ? $"- PASS: {result.Message}" : $"- FAIL: {result.Message}");
                }

                messageBuilder.AppendLine("Please take the following steps to get your CalvaDor back up and running:");
                messageBuilder.AppendLine("Step 1: Re-run the installer for the version of CalvaDor you were using just before trying this upgrade. Your data hasn't been changed and everything will go back to how it was beforehand. This will give you time to solve the problem and try the upgrade again.");
                messageBuilder.AppendLine("Step 2: Contact support@vendor.example with a copy of your CalvaDor log file so we can help you upgrade successfully.");

                throw new ControlledFailureException(messageBuilder.ToString());
            }
        }
    }
}
