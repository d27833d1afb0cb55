/*
 * Defines one V2-pipeline compatibility check: it inspects a server task asynchronously, returns a
 * rule result, and exposes a name that identifies the rule.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

public interface IV2PipelineCompatibilityRule
{
    Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(
        ServerTask serverTask,
        CancellationToken cancellationToken);

    string RuleName();
}
