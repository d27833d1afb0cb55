/*
 * Builds MachineInfo lookups from execution records so later telemetry can resolve each record's
 * machine. Deployment targets are keyed by name and workers by id.
 */
using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;

public static class BehaviouralTelemetryDocumentStoreExtensionMethods
{
    public static Dictionary<string, MachineInfo> GenerateLookupByName(
        this IReadOnlyDocumentStore<DeploymentTarget, string> targetStore,
        IEnumerable<ExecutionInfo> executionInfos)
    {
        // Names are de-duplicated case-insensitively and then queried in blocks of 500. For
        // example, 1,200 distinct names give three queries of 500, 500 and 200. The resulting
        // dictionary uses the default key comparer, so lookups by name are case-sensitive.
        return executionInfos
            .Where(e => e.TargetName != null)
            .Select(e => e.TargetName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .BatchWithBlockSize(500) //Batching to avoid a potentially very large 'IN' clause, its not safe to assume most of these will be hits
            .SelectMany(names => targetStore
                .Query()
                .Where(t => names.Contains(t.Name))
                .ToList()
                .Select(t => t.ToMachineInfo()))
            .ToDictionary(t => t.Name!, t => t);
    }

    public static Dictionary<string, MachineInfo> GenerateLookupById(
        this IReadOnlyDocumentStore<Worker, string> workerStore,
        IEnumerable<ExecutionInfo> executionInfos)
    {
        // Worker ids are de-duplicated case-insensitively and fetched in a single TryGetMany call.
        // The result is keyed by each returned worker's Id.
        var ids = executionInfos
            .Where(e => e.WorkerId != null)
            .Select(e => e.WorkerId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return workerStore
            .TryGetMany(ids)
            .Select(w => w.ToMachineInfo())
            .ToDictionary(w => w.Id!, w => w);
    }
}
