/*
 * Resolves a project's action references to action names, keeping unfrozen deployment processes
 * cached in memory between calls. GetNamesFromIds fetches the project's process through
 * GetProcess, passes it to TryExpand, and keeps the names of resolved actions that match any
 * requested reference. GetProcess seeds the cache with one process on first use. When a project is
 * not cached, it loads every unfrozen process once. After that full load, projects not found
 * return null without another query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ProcessTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Features.DeploymentProcesses;

public class CanonicalActionNameMapper : ICanonicalActionNameMapper
{
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;
    readonly ILogger logger;
    /// <summary>
    /// Cache of loaded processes: null until the first lookup, then a single process, then every
    /// unfrozen process once a cache miss forces the full load.
    /// </summary>
    IReadOnlyList<DeploymentProcess> processes;
    /// <summary>
    /// Set before the full load, so later misses return null instead of querying the store again,
    /// even if that load throws.
    /// </summary>
    bool allProcessesLoaded;
    /// <summary>
    /// Guards both cache fields so concurrent callers see a consistent cache and the full load runs
    /// at most once.
    /// </summary>
    readonly object concurrencyLock = new();

    public CanonicalActionNameMapper(IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore, IProcessTemplateStepExpander processTemplateStepExpander, ILogger logger)
    {
        this.deploymentProcessStore = deploymentProcessStore;
        this.processTemplateStepExpander = processTemplateStepExpander;
        this.logger = logger;
    }

    DeploymentProcess? GetProcess(ProjectId projectId)
    {
        lock (concurrencyLock)
        {
            var query = deploymentProcessStore
                .Query()
                .Where(p => !p.IsFrozen);

            if (processes == null)
            {
                var process = query.First(p => p.OwnerId == projectId.Value);
                processes = new[] { process };
            }

            // SingleOrDefault throws if the cache holds more than one process for the same
            // project.
            var cached = processes.SingleOrDefault(p => p.ProjectId == projectId);
            if (cached != null)
            {
                return cached;
            }

            if (allProcessesLoaded)
            {
                return null;
            }
            allProcessesLoaded = true;
            processes = query.ToList();

            return processes.SingleOrDefault(p => p.ProjectId == projectId);
        }
    }

    public async Task<List<string>> GetNamesFromIds(ProjectId projectId, ReferenceCollection actionIds, CancellationToken cancellationToken)
    {
        var process = GetProcess(projectId);
        
        if (process == null)
            throw new Exception($"Unable to find process for project Id `{projectId}`");

        // Matching runs against the process returned by TryExpand, not the cached one, and this
        // happens on every call.
        process = await processTemplateStepExpander.TryExpand(process, cancellationToken);

        var actionNames = process.GetAllResolvedActions()
            .Where(a => actionIds.Any(actionId => a.IsMatch(actionId.ToDeploymentActionIdOrName())))
            .Select(a => a.Name)
            .ToList();

        // A count mismatch means some references matched no action; the names that were found are
        // still returned, and the mismatch is only logged.
        if (actionIds.Count != actionNames.Count)
        {
            var missingActions = actionIds.Except(process.GetAllResolvedActions().Select(a => a.Id));
            logger.Warning("Unable to find action ids [{ActionIds}] on project `{ProjectId}`", String.Join(", ", missingActions), projectId);
        }

        return actionNames;
    }
}
