using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

/// <summary>
/// One row of the image report: the image text exactly as written on the action, and how many
/// actions use it.
/// </summary>
public class ExecutionContainerImageCount
{
    public string Image { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// Counts actions per container image, keeping only images whose names start with one of the vendor
/// prefixes listed below.
/// </summary>
public class ExecutionContainersImagesCountCollector : ISpaceTelemetryCollector
{
    private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;

    public ExecutionContainersImagesCountCollector(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore)
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.runbookProcessDocumentStore = runbookProcessDocumentStore;
    }

    /// <summary>
    /// The reported value under this key is an array of image and count pairs.
    /// </summary>
    public string TelemetryKey => "executioncontainersimages";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var executionContainersCount = await GetExecutionContainersDetails(
            deploymentProcessDocumentStore.ForSpace(spaceId),
            runbookProcessDocumentStore.ForSpace(spaceId),
            cancellationToken);

        return new KeyValuePair<string, object>(TelemetryKey, executionContainersCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var executionContainersCount = await GetExecutionContainersDetails(
            deploymentProcessDocumentStore.ForAllSpacePartitions(),
            runbookProcessDocumentStore.ForAllSpacePartitions(),
            cancellationToken);

        return new KeyValuePair<string, object>(TelemetryKey, executionContainersCount);
    }

    /// <summary>
    /// Images from customers never show up in the result; an empty array comes back when no action
    /// uses a vendor image.
    /// </summary>
    private static async Task<ExecutionContainerImageCount[]> GetExecutionContainersDetails(
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookStore,
        CancellationToken cancellationToken)
    {
        // We will use the number of containers count as a barometer on the interest in container based execution
        // Frozen processes will never have containers sorry about this
        // We really don't need to fetch everything from CosmosDb, but we are anticipating we will load all the
        // steps further down, and so will need to pull the whole document
        var deploymentProcesses = await deploymentStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);
        // Runbook processes get the same frozen filter as deployment processes.
        var runbookProcesses = await runbookStore.Query().Where(p => !p.IsFrozen).ToListAsync(cancellationToken);

        // Load up computed images with the DeploymentActions that were configured with them where the image was provided
        var images = deploymentProcesses.Cast<IProcess>()
                                        .Concat(runbookProcesses)
                                        .SelectMany(p => p.GetResolvedSteps())
                                        .Select(ds => ds.Actions)
                                        .SelectMany(da => da)
                                        .Where(da => !string.IsNullOrWhiteSpace(da.Container?.Image) && da.Container.IsConfigured());

        // Define the attributes we consider valid, as in not customer defined images
        var containerPrefix = new[] { "octopusdeploy", "octopuslabs" };

        // Prefixes match regardless of case, but grouping is by the exact string, so
        // "OctopusDeploy/x" and "octopusdeploy/x" become two rows. Because the prefix test is only
        // StartsWith with no separator, a name like "octopuslabsfoo" also passes. The blank-image
        // check above comes first, so Image is never null here.
        return
            images
                .Where(da => containerPrefix.Any(c => da.Container.Image.StartsWith(c, StringComparison.InvariantCultureIgnoreCase)))
                .GroupBy(da => da.Container.Image)
                .Select(g => new ExecutionContainerImageCount()
                {
                    Image = g.Key,
                    Count = g.Count()
                })
                .ToArray();
    }
}
