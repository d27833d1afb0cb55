/*
 * Reacts to a step package version being reported incompatible by finding every non-frozen
 * deployment and runbook process with an action that uses that package id and version, and logging
 * a warning for each one. Each call opens a child Autofac scope that acts as the system principal
 * across all space partitions. Inside it, one unit of work checks deployment processes first and
 * then runbook processes, using the same database context for both. Query results are kept per
 * identifier in an in-memory cache on the instance for five minutes, so repeat calls inside that
 * window skip the SQL. The shown code only reads data and writes log entries.
 */
using System.Data;
using Autofac;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Serilog;

namespace Octopus.Core.StepPackages.Compatibility;

public class ServerStartupIncompatibleStepPackagesHandler(ILifetimeScope lifetimeScope, ILogger logger) : IIncompatibleStepPackagesHandler
{
    private readonly ILogger logger = logger;

    public async Task ProcessIncompatible(StepPackageIdentifier identifier, CancellationToken cancellationToken)
    {
        // The child scope is disposed asynchronously when the method exits, and its registrations
        // apply only inside it. The SystemRunner principal is registered as a single instance, so
        // everything resolved here acts as the system. AllPartitions keeps lookups from being
        // limited to one space.
        await using var scope = lifetimeScope.BeginLifetimeScope(builder =>
        {
            builder.Register(_ => _.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                .As<IOctopusPrincipalInternal>()
                .SingleInstance();
            builder.RegisterInstance(SpacePartitionsDefinition.AllPartitions())
                .As<SpacePartitionsDefinition>();
        });

        // The executor resolves the delegate's typed parameters (context provider, raw store,
        // token) from the scope. The trailing string names this unit of work.
        await scope.Resolve<IUnitOfWorkExecutor>().Execute(async (IOctopusDbContextProvider dbContextProvider, IRawRelationalStore store, CancellationToken token) =>
            {
                var dbContext = await dbContextProvider.GetAsync(cancellationToken);
                // Both handlers receive the same dbContext, and the deployment processes are
                // always checked before the runbook processes.
                await HandleDeploymentProcesses(store, dbContext, identifier, token);
                await HandleRunbookProcesses(store, dbContext, identifier, token);
            }, 
            cancellationToken,
            "ProcessIncompatible");
    }

    /// <summary>
    /// The property names match the column aliases in the SQL below, which is how the raw query
    /// maps each row onto the record.
    /// </summary>
    record DeploymentProcessUsingAStep(string Id, string ProjectId, string SpaceId, string StepName, string StepPackageId, string StepPackageVersion);

    /// <summary>
    /// One cache per handler instance is shared by both lookup methods. Each key starts with the
    /// record type name, for example "DeploymentProcessUsingAStep:{Id}:{Version}", so deployment
    /// and runbook lists for the same package stay separate.
    /// </summary>
    private readonly IMemoryCache cache = new MemoryCache(new MemoryCacheOptions());
    private async Task<List<DeploymentProcessUsingAStep>> GetDeploymentProcessesUsingTheStepPackage(OctopusDbContext dbContext, StepPackageIdentifier identifier, CancellationToken cancellationToken)
    {
        var cacheKey = $"{nameof(DeploymentProcessUsingAStep)}:{identifier.Id}:{identifier.Version}";
        // The type pattern treats an entry of any other type under this key as a miss.
        if (cache.TryGetValue(cacheKey, out var results) && results is List<DeploymentProcessUsingAStep> deploymentProcessesInCache)
            return deploymentProcessesInCache;
        
        // The inner query turns each non-frozen process's Steps array into one row per step, and
        // the outer CROSS APPLY then turns each step into one row per action. Only actions whose
        // ActionType and StepPackageVersion equal the parameters are kept, so a step with two
        // matching actions produces two rows. COALESCE turns missing JSON values into empty
        // strings instead of nulls.
        var deploymentProcessesAsync = dbContext.Database.SqlQueryRawAsync<DeploymentProcessUsingAStep>(
            """
            SELECT
                dp.Id as Id,
                dp.OwnerId as ProjectId,
                dp.SpaceId as SpaceId,
                COALESCE(JSON_VALUE(dp.step, '$.Name'), '') as StepName,
                COALESCE(JSON_VALUE(a.value, '$.ActionType'), '') as StepPackageId,
                COALESCE(JSON_VALUE(a.value, '$.StepPackageVersion'), '') as StepPackageVersion
            FROM (
                SELECT Id, OwnerId, SpaceId, stepsJson.value as step FROM DeploymentProcess dp
                    CROSS APPLY OPENJSON (dp.JSON, '$.Steps') as stepsJson WHERE dp.isFrozen = 0
                ) as dp
                CROSS APPLY OPENJSON (dp.step, '$.Actions') as a
                WHERE JSON_VALUE(a.value, '$.ActionType') = @StepPackageId
                AND JSON_VALUE(a.value, '$.StepPackageVersion') = @StepPackageVersion
            """, cancellationToken, new CommandParameterValues
            {
                { "StepPackageId", identifier.Id },
                { "StepPackageVersion", identifier.Version.ToString() }
            });
        
        // The async stream is read into a list so the result can be cached and enumerated again
        // later.
        List<DeploymentProcessUsingAStep> deploymentProcesses = [];
        await foreach (var deploymentProcess in deploymentProcessesAsync)
        {
            deploymentProcesses.Add(deploymentProcess);
        }
        
        // The five-minute expiry is absolute, so a process edited within that window is not seen
        // again until the entry expires. An empty result is cached as well.
        cache.Set(cacheKey, deploymentProcesses, new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5)
        }); //add 5 min cache

        return deploymentProcesses;
    }

    private async Task HandleDeploymentProcesses(IRawRelationalStore store, OctopusDbContext dbContext, StepPackageIdentifier identifier, CancellationToken cancellationToken)
    {
        var deploymentProcesses = await GetDeploymentProcessesUsingTheStepPackage(dbContext, identifier, cancellationToken);
        // The ReadCommitted transaction is used only for the project lookups in the loop.
        using var transaction = await store.BeginTransactionAsync($"{nameof(ServerStartupIncompatibleStepPackagesHandler)}.{nameof(HandleDeploymentProcesses)}", cancellationToken, IsolationLevel.ReadCommitted);

        foreach (var deploymentProcess in deploymentProcesses)
        {
            // A separate project query runs for each matching row, so a process with several
            // matching actions looks up the same project several times.
            var project = await transaction.Query<Project>().Where(p => p.Id == deploymentProcess.ProjectId).FirstOrDefaultAsync(cancellationToken);

            logger.Warning("Deployment process {DeploymentProcessId} and step {StepName} in Project {ProjectId} ({ProjectUrl}) is not in a valid state because step package {StepPackageId} is no longer compatible with CalvaDor {ServerVersion}",
                deploymentProcess.Id,
                deploymentProcess.StepName,
                project.Id,
                $"{project.SpaceId}/projects/{project.Slug}",
                identifier,
                OctopusApplication.InformationalVersion);
        }
    }

    /// <summary>
    /// Runbook processes carry the project id separately; their OwnerId is the runbook and is
    /// aliased to RunbookId in the query.
    /// </summary>
    record RunbookProcessUsingAStep(string Id, string ProjectId, string RunbookId, string SpaceId, string StepName, string StepPackageId, string StepPackageVersion);
    private async Task<List<RunbookProcessUsingAStep>> GetRunbookProcessesUsingTheStepPackage(OctopusDbContext dbContext, StepPackageIdentifier identifier, CancellationToken cancellationToken)
    {
        // The key has the same shape as the deployment key but uses its own prefix, so the two
        // cached lists never collide.
        var cacheKey = $"{nameof(RunbookProcessUsingAStep)}:{identifier.Id}:{identifier.Version}";
        if (cache.TryGetValue(cacheKey, out var results) && results is List<RunbookProcessUsingAStep> runbookProcessesInCache)
            return runbookProcessesInCache;
        var runbookProcessesAsync = dbContext.Database.SqlQueryRawAsync<RunbookProcessUsingAStep>(
            """
            SELECT
                dp.Id as Id,
                dp.ProjectId as ProjectId,
                dp.OwnerId as RunbookId,
                dp.SpaceId as SpaceId,
                COALESCE(JSON_VALUE(dp.step, '$.Name'), '') as StepName,
                COALESCE(JSON_VALUE(a.value, '$.ActionType'), '') as StepPackageId,
                COALESCE(JSON_VALUE(a.value, '$.StepPackageVersion'), '') as StepPackageVersion
            FROM (
                    SELECT Id, ProjectId, OwnerId, SpaceId, stepsJson.value as step FROM RunbookProcess dp
                    CROSS APPLY OPENJSON (dp.JSON, '$.Steps') as stepsJson WHERE dp.isFrozen = 0
                ) as dp
                CROSS APPLY OPENJSON (dp.step, '$.Actions') as a
                WHERE JSON_VALUE(a.value, '$.ActionType') = @StepPackageId
                AND JSON_VALUE(a.value, '$.StepPackageVersion') = @StepPackageVersion
            """, cancellationToken, new CommandParameterValues
            {
                { "StepPackageId", identifier.Id },
                { "StepPackageVersion", identifier.Version.ToString() }
            });
        
        List<RunbookProcessUsingAStep> runbookProcesses = [];
        await foreach (var runbookProcess in runbookProcessesAsync)
        {
            runbookProcesses.Add(runbookProcess);
        }
        
        cache.Set(cacheKey, runbookProcesses, new MemoryCacheEntryOptions()
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5)
        }); //add 5 min cache

        return runbookProcesses;
    }

    private async Task HandleRunbookProcesses(IRawRelationalStore store, OctopusDbContext dbContext, StepPackageIdentifier identifier, CancellationToken cancellationToken)
    {
        var runbookProcesses = await GetRunbookProcessesUsingTheStepPackage(dbContext, identifier, cancellationToken);
        // This uses its own ReadCommitted transaction, opened after the deployment transaction has
        // already been disposed.
        using var transaction = await store.BeginTransactionAsync($"{nameof(ServerStartupIncompatibleStepPackagesHandler)}.{nameof(HandleRunbookProcesses)}", cancellationToken, IsolationLevel.ReadCommitted);

        foreach (var runbookProcess in runbookProcesses)
        {
            var project = await transaction.Query<Project>().Where(p => p.Id == runbookProcess.ProjectId).FirstOrDefaultAsync(cancellationToken);

            logger.Warning("Runbook process {RunbookProcessId} in Project {ProjectId} ({RunbookUrl}) is not in a valid state because step package {StepPackageId} is no longer compatible with CalvaDor {ServerVersion}",
                runbookProcess.Id,
                project.Id,
                $"{project.SpaceId}/projects/{project.Slug}/operations/runbooks/{runbookProcess.RunbookId}/process/{runbookProcess.Id}",
                identifier,
                OctopusApplication.InformationalVersion);
        }
    }
}
