/*
 * Sends a retention clean-up command to one deployment target through an ad hoc action dispatcher.
 * The command is built in a callback from the dispatch context. It runs the standard Calamari
 * flavour's "clean" command with the policy set name and a keep count, and with no isolation.
 */
using Octopus.Core.Resources;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class AdHocActionDispatcherRetentionPolicyCleaner(IAdHocActionDispatcher adHocActionDispatcher)
{
    readonly IAdHocActionDispatcher adHocActionDispatcher = adHocActionDispatcher;

    public async Task CleanDeploymentTarget(ExecutionsDeploymentTarget deploymentTarget, string retentionPolicySet, RetentionUnit retentionPeriodUnit, int retentionPeriodQuantityToKeep, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await adHocActionDispatcher.Dispatch(deploymentTarget, new ActionHandlerCommandBuilder(context =>
        {
            // Only Days selects "days". Any other unit falls through to "releases". For example,
            // Days with 30 sends days=30, and any other unit with 30 sends releases=30.
            var retentionOption = retentionPeriodUnit == RetentionUnit.Days ? "days" : "releases";

            return context
                .CalamariCommand(CalamariFlavours.CalamariStandard, "clean")
                .WithArgument("retentionPolicySet", retentionPolicySet)
                .WithArgument(retentionOption, retentionPeriodQuantityToKeep.ToString())
                .WithIsolation(ExecutionIsolation.None);
        }), taskLog, cancellationToken, null);
    }
}
