/*
 * Removes duplicate commits and work items from deployments' build information, in batches spread
 * over repeated runs. The first run fills the BuildInformationDedupeMigrationState table with one
 * row per deployment and its approximate size. Each later run takes unfinished rows from the
 * smallest size tier that still has any, rewrites deployments whose changes shrink after cleanup,
 * and marks each row finished, flagged if it failed. The state object carries initialization and
 * progress between runs.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.DataMigrations;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Time;
using Polly;
using Polly.Retry;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Features.DataMigrations;

public class DedupeBuildInformationMigration(
    IDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
    ICountDocuments<Model.Packages.BuildInformationPersistenceModel, string> buildInformationCounter,
    IOctopusQueryExecutor executor,
    IClock clock,
    ILogger logger) : ILongRunningDataMigration<DedupeBuildInformationMigrationState>
{
    /// <summary>
    /// Each setting is read from the environment on every access and falls back to its default:
    /// batches of 200 small, 10 medium and 1 large deployment.
    /// </summary>
    static int BatchSize => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__BatchSize", 200);
    static int MediumDeploymentsBatchSize => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__MediumDeploymentsBatchSize", 10);
    static int LargeDeploymentsBatchSize => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__LargeDeploymentsBatchSize", 1);
    /// <summary>
    /// Pauses between runs default to 90 seconds for small deployments and one minute for the other
    /// tiers, held in milliseconds.
    /// </summary>
    static int BetweenBatchDelayMs => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__BetweenBatchDelayMs", (int)TimeSpan.FromSeconds(90).TotalMilliseconds);
    static int MediumDeploymentsBetweenBatchDelayMs => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__MediumDeploymentsBetweenBatchDelayMs", (int)TimeSpan.FromMinutes(1).TotalMilliseconds);
    static int LargeDeploymentsBetweenBatchDelayMs => Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__LargeDeploymentsBetweenBatchDelayMs", (int)TimeSpan.FromMinutes(1).TotalMilliseconds);
    /// <summary>
    /// The variable is in minutes and converted to milliseconds, so the default of 10 becomes
    /// 600,000; it bounds the bulk insert in InitializeMigrationState.
    /// </summary>
    static int DeploymentsQueryTimeoutMs =>
        (int)TimeSpan.FromMinutes(Octopus.Core.Properties.EnvironmentVariables.TryGetOrDefault("OCTOPUS__BuildInformationDedupe__DeploymentsQueryTimeoutMins", 10)).TotalMilliseconds;

    public async Task<DataMigrationResult> Execute(DedupeBuildInformationMigrationState state, CancellationToken cancellationToken)
    {
        // With no build information stored anywhere there is nothing to dedupe, so the migration
        // ends before touching the state table.
        if (buildInformationCounter.SystemWideCount() == 0)
        {
            logger.Information("No build information. Migration completed.");
            return DataMigrationResult.MigrationCompleted();
        }

        logger.Debug("Starting build information de-duping");

        if (!state.HasMigrationInitialized)
        {
            await InitializeMigrationState(state, cancellationToken);
            if (!state.ShouldPerformMigration)
            {
                logger.Information("No deployments to migrate. Migration completed.");
                return DataMigrationResult.MigrationCompleted();
            }

            return DataMigrationResult.RunAgainAfter(clock.GetUtcTime().AddMinutes(1));
        }

        var (deploymentIds, betweenBatchDelayMs) = await GetDeploymentIdsAndDelayForBatch(cancellationToken);
        // An empty batch means every row in the state table is finished, which also ends the
        // migration when the progress figure fell short of 100.
        if (deploymentIds.Count == 0) return DataMigrationResult.MigrationCompleted();

        var deploymentsUpdated = 0;

        foreach (var deploymentId in deploymentIds)
        {
            using var op = logger.BeginTimedOperation("Processing Deployment {DeploymentId}", deploymentId)
                .WithLogEventLevel(LogEventLevel.Debug);
            var hasError = false;
            try
            {
                deploymentsUpdated += await ProcessDeploymentId(deploymentId, cancellationToken) ? 1 : 0;
                state.DeploymentProcessed();
            }
            catch (Exception ex)
            {
                // Failed deployments still count as processed so progress can reach 100, and they
                // are not retried because their row is marked finished below.
                state.DeploymentProcessed();
                hasError = true;
                logger.Error(ex,
                    "Error de-duping build information for deployment {DeploymentId} with exception {ExceptionType}",
                    deploymentId, ex.GetType().Name);
            }

            op.Complete();
            // Runs after every deployment whatever the outcome, so a run stopped partway through
            // the batch does not revisit deployments it already handled.
            await executor.DbContext.Database.ExecuteNonQueryAsync(
                "UPDATE BuildInformationDedupeMigrationState SET HasFinished = 1, HasErrored = @hasError WHERE Id = @deploymentId",
                cancellationToken, new CommandParameterValues { { "deploymentId", deploymentId }, { "hasError", hasError } });
        }

        logger.Information("Processed {DeploymentCount} deployments. Updated {DeploymentsUpdated} deployments",
            deploymentIds.Count, deploymentsUpdated);

        // Otherwise the next run waits for the delay of the size tier this batch came from.
        return state.GetPercentComplete() >= 100
            ? DataMigrationResult.MigrationCompleted()
            : DataMigrationResult.RunAgainAfter(clock.GetUtcTime().AddMilliseconds(betweenBatchDelayMs));
    }

    /// <summary>
    /// Returns true only when a deployment was rewritten; missing deployments and those with
    /// nothing to dedupe return false, while a failed update throws to Execute, which flags the row
    /// as errored.
    /// </summary>
    async Task<bool> ProcessDeploymentId(DeploymentId deploymentId, CancellationToken cancellationToken)
    {
        // ExecuteAndCaptureAsync does not rethrow after the last retry, so a read that keeps
        // failing leaves Result null and the deployment is treated as missing.
        var policyResult = await WaitAndRetryPolicy()
            .ExecuteAndCaptureAsync((_, ct) => deploymentDocumentStore.GetOrNullAsync(deploymentId, ct),
                new Context($"DedupeBuildInfo.ReadDeployment {deploymentId}"), cancellationToken);

        var deployment = policyResult.Result;
        if (deployment is null)
        {
            logger.Debug("No Deployment for {DeploymentId}", deploymentId);
            return false;
        }

        // The checks below skip deployments where no duplicate can exist: cleanup needs at least
        // two changes carrying build information and at least one commit or work item among them.
        if (deployment.Changes.IsNullOrEmpty())
        {
            logger.Debug("No Changes in Deployment {DeploymentId}", deploymentId);
            return false;
        }

        if (deployment.Changes.Count == 1)
        {
            logger.Debug("Only 1 Change in Deployment {DeploymentId}", deploymentId);
            return false;
        }

        if (deployment.Changes.All(c => c.VersionBuildInformation.IsNullOrEmpty()))
        {
            logger.Debug("No changes have build information in Deployment {DeploymentId}", deploymentId);
            return false;
        }

        if (deployment.Changes.Count(c => !c.VersionBuildInformation.IsNullOrEmpty()) == 1)
        {
            logger.Debug("Only one change has build information in Deployment {DeploymentId}", deploymentId);
            return false;
        }

        if (deployment.Changes.Where(c => c.VersionBuildInformation != null).SelectMany(c => c.VersionBuildInformation)
            .All(c => c.Commits.IsNullOrEmpty() && c.WorkItems.IsNullOrEmpty()))
        {
            logger.Debug("No changes have commits or work items Deployment {DeploymentId}", deploymentId);
            return false;
        }

        // The cleaned list replaces Changes in memory; the removal counts decide whether the
        // document is written back.
        deployment.Changes = Model.Projects.ReleaseChangesCalculator.CleanupDuplicateCommits(deployment.Changes, out var commitsRemoved, out var workItemsRemoved);

        if (commitsRemoved == 0 && workItemsRemoved == 0)
        {
            logger.Debug("Deployment {DeploymentId} has not changed", deploymentId);
            return false;
        }

        logger.Debug("Updating Deployment {DeploymentId}. Removed {CommitsRemoved} commits, {WorkItemsRemoved} work items.",
            deploymentId, commitsRemoved, workItemsRemoved);
        // Unlike the read, ExecuteAsync rethrows once retries run out, so the error reaches the
        // catch in Execute.
        await WaitAndRetryPolicy().ExecuteAsync(
            async (_, ct) => { await deploymentDocumentStore.Update(deployment, ct); },
            new Context($"DedupeBuildInfo.UpdateDeployment {deploymentId}"), cancellationToken);

        return true;
    }

    /// <summary>
    /// Retries any exception three times after 1, 2 and 4 seconds, giving four attempts and about
    /// seven seconds of waiting; the context's operation key labels each warning.
    /// </summary>
    AsyncRetryPolicy WaitAndRetryPolicy()
    {
        return Policy.Handle<Exception>()
            .WaitAndRetryAsync([
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)
            ], (e, t, c) => { logger.Warning(e, "Retrying {Operation} after {Delay} seconds", c.OperationKey, t.TotalSeconds); });
    }

    /// <summary>
    /// Tries the size tiers from smallest to largest and returns the ids from the first tier with
    /// unfinished rows, together with that tier's delay. For example, once no unfinished row is
    /// under 250,000 bytes, up to 10 rows under 1,000,000 are taken, and after that one row of any
    /// size per run.
    /// </summary>
    async Task<(List<DeploymentId>, int)> GetDeploymentIdsAndDelayForBatch(CancellationToken cancellationToken)
    {
        // The byte limits match the buckets counted in InitializeMigrationState, so the logged
        // tier counts only describe these batches while the two agree.
        var queryConfiguration = new[]
        {
            new QueryConfiguration(BatchSize, BetweenBatchDelayMs, 250_000),
            new QueryConfiguration(MediumDeploymentsBatchSize, MediumDeploymentsBetweenBatchDelayMs, 1_000_000),
            new QueryConfiguration(LargeDeploymentsBatchSize, LargeDeploymentsBetweenBatchDelayMs, null)
        };

        var deploymentIds = new List<DeploymentId>();
        var betweenBatchDelayMs = BetweenBatchDelayMs;

        foreach (var config in queryConfiguration)
        {
            var query = new StringBuilder();
            query.Append("SELECT TOP (@BatchSize) Id FROM BuildInformationDedupeMigrationState WHERE ");

            var parameters = new CommandParameterValues { { "batchSize", config.BatchSize } };
            if(config.SizeInBytes != null)
            {
                query.Append("SizeInBytes < @sizeInBytes AND ");
                parameters.Add("sizeInBytes", config.SizeInBytes.Value);
            }
            query.Append("HasFinished = 0");

            var reader = await executor.DbContext.Database.ExecuteReaderAsync(query.ToString(), cancellationToken, parameters);
            try
            {
                while (await reader.ReadAsync(cancellationToken))
                {
                    deploymentIds.Add(reader.GetString(0).ToDeploymentId());
                }

                // Stopping at the first non-empty tier keeps a batch within one tier, so its ids
                // and delay belong together.
                if (deploymentIds.Count > 0)
                {
                    betweenBatchDelayMs = config.BetweenBatchDelayMs;
                    break;
                }
            }
            finally
            {
                if (reader != null)
                    await reader.DisposeAsync();
            }
        }

        return (deploymentIds, betweenBatchDelayMs);
    }

    /// <summary>
    /// SizeInBytes is an exclusive upper limit; null means no limit.
    /// </summary>
    record QueryConfiguration(int BatchSize, int BetweenBatchDelayMs, int? SizeInBytes);

    /// <summary>
    /// Fills the state table once and records the total on state; if the table already has rows it
    /// returns without inserting and leaves TotalDeployments unchanged.
    /// </summary>
    async Task InitializeMigrationState(DedupeBuildInformationMigrationState state, CancellationToken cancellationToken)
    {
        // Set first, so even the early return below counts as initialized and Execute will not
        // call this again.
        state.HasMigrationInitialized = true;

        var countQuery = @"SELECT 
                    COUNT(*) AS TotalCount,
                    SUM(CASE WHEN SizeInBytes < 250000 THEN 1 ELSE 0 END) AS SmallDeployments,
                    SUM(CASE WHEN SizeInBytes >= 250000 AND SizeInBytes < 1000000 THEN 1 ELSE 0 END) AS MediumDeployments,
	                SUM(CASE WHEN SizeInBytes >= 1000000 THEN 1 ELSE 0 END) AS LargeDeployments
                FROM [BuildInformationDedupeMigrationState]";

        var countReader = await executor.DbContext.Database.ExecuteReaderAsync(countQuery, cancellationToken);
        try
        {
            while (await countReader.ReadAsync(cancellationToken))
                if (countReader.GetInt32(0) > 0)
                    return;
        }
        finally
        {
            if (countReader != null)
                await countReader.DisposeAsync();
        }

        // One row per deployment: its id, the JSON length doubled as its size in bytes, and both
        // flags cleared.
        var query = @"INSERT INTO BuildInformationDedupeMigrationState
                                    SELECT Id, LEN([JSON]) * 2, 0, 0 FROM Deployment";

        await executor.DbContext.Database.ExecuteNonQueryAsync(query, cancellationToken, 
            commandTimeout: TimeSpan.FromMilliseconds(DeploymentsQueryTimeoutMs));



        var reader = await executor.DbContext.Database.ExecuteReaderAsync(countQuery, cancellationToken);
        try
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                state.TotalDeployments = reader.GetInt32(0);

                // SUM over no rows yields NULL, which GetInt32 cannot read, so an empty table logs
                // zeros instead.
                if (state.TotalDeployments == 0)
                {
                    logger.Information("{TotalDeployments} deployments to be de-duped. {LargeDeployments} large, {MediumDeployments} medium, {SmallDeployments} small.", 
                        state.TotalDeployments, 0,0,0);
                }
                else
                {
                    logger.Information("{TotalDeployments} deployments to be de-duped. {LargeDeployments} large, {MediumDeployments} medium, {SmallDeployments} small.", 
                        state.TotalDeployments, reader.GetInt32(3), reader.GetInt32(2), reader.GetInt32(1));
                }
            }
        }
        finally
        {
            if (reader != null)
                await reader.DisposeAsync();
        }
    }
}
