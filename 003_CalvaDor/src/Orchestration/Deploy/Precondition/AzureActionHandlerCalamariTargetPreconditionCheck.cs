/*
 * Precondition check whose PowerShell fragment looks for a Success.txt marker under TentacleHome
 * in the Calamari\Azure\{{CalamariVersion}} folder. When the marker is missing, the fragment
 * writes the failure service message and sets $PreconditionFailed to 1. Resolving the failure runs
 * UpgradeCalamariAzure with the task's cancellation token and returns ScriptResult.Nothing().
 * FailedMessage is null, and EnsureArg rejects a null constructor argument.
 */
using System.Threading;
using EnsureThat;
using CalvaDor.Orchestration.Calamari;
using Octopus.Core.Tasks;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Precondition
{
    public class AzureActionHandlerCalamariTargetPreconditionCheck : CalamariTargetPreconditionCheck
    {
        readonly ITaskContext taskContext;
        readonly ILocalCalamari localCalamari;

        public AzureActionHandlerCalamariTargetPreconditionCheck(ITaskContext taskContext, ILocalCalamari localCalamari)
        {
            EnsureArg.IsNotNull(localCalamari, "localCalamari");
            EnsureArg.IsNotNull(taskContext, "taskContext");

            this.localCalamari = localCalamari;
            this.taskContext = taskContext;
        }

        public override string FailedMessage => null;
        public override string ScriptFragment => @"if ((Test-Path ""${env:TentacleHome}\Calamari\Azure\{{CalamariVersion}}\Success.txt"") -eq $false)
{
	Write-Host ""##octopus[" + FailedServiceMessage + @"]""
	$PreconditionFailed=1
}";

        public override ScriptResult ResolvePreconditionFailure()
        {
            localCalamari.UpgradeCalamariAzure(taskContext.CancellationToken);
            return ScriptResult.Nothing();
        }
    }
}
