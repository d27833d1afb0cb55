/*
 * Flags a server task's process as incompatible with the V2 pipeline when an action is marked to
 * run on the server and would land on the built-in worker. Actions of an allow-listed type are
 * skipped, and the worker check decides the built-in case. A missing process counts as compatible.
 * The loop stops at the first offending action, so at most one reason is reported. The one
 * variable name it inspects is exposed as a static list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.ExecutionLocationRules;

public class RunsOnCalvaDorV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
    private readonly IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker;

    /// <summary>
    /// Action types skipped even when they are marked to run on the server, so they never reach the
    /// worker check.
    /// </summary>
    private readonly HashSet<string> allowedActions = new HashSet<string>()
    {
        "Octopus.JiraIntegration.ServiceDeskAction"
    };

    public RunsOnCalvaDorV2PipelineCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider, IWouldLeaseBuiltInWorker wouldLeaseBuiltInWorker)
    {
        this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
        this.wouldLeaseBuiltInWorker = wouldLeaseBuiltInWorker;
    }

    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
        
        if (process is null)
        {
            return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
        }

        foreach (var step in process.GetAllResolvedActions())
        {
            // The run-on-server property must exist and equal "True" ignoring case; a missing
            // property or "False" skips the worker lookup for that action.
            if (!allowedActions.Contains(step.ActionType)
                && step.Properties.TryGetValue(SpecialVariables.Action.RunOnServer, out var value)
                && value.Value.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                // An action with no worker pool, or a pool reference with no value, passes a null
                // pool id through the null-conditional chain. The second argument is always null
                // here.
                if (await wouldLeaseBuiltInWorker.WouldRunOnBuiltInWorker(step.WorkerPoolIdOrName?.Value?.ToWorkerPoolId(), null, cancellationToken))
                {
                    return V2PipelineCompatibilityRuleResult.IncompatibilitiesFound(
                        IncompatibilityReason.Create("One of more steps executes on the CalvaDor"));
                }
            }
        }

        return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
    }

    public string RuleName()
    {
        return "RunsOnCalvaDor";
    }

    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule = [SpecialVariables.Action.RunOnServer];
}
