/*
 * Precondition check whose PowerShell fragment tests for Success.txt in the
 * Calamari\Local\{{CalamariVersion}} folder under TentacleHome. If the file is missing, the
 * fragment emits the failure service message and sets $PreconditionFailed to 1.
 * ResolvePreconditionFailure then runs UpgradeCalamari under the task's cancellation token and
 * returns ScriptResult.Nothing(). FailedMessage is null, and EnsureArg rejects a null task context
 * or ILocalCalamari at construction.
 */
using System.Threading;
using EnsureThat;
using CalvaDor.Orchestration.Calamari;
using Octopus.Core.Tasks;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Precondition
{
    public class ServerActionHandlerCalamariTargetPreconditionCheck : CalamariTargetPreconditionCheck
    {
        readonly ITaskContext taskContext;
        readonly ILocalCalamari localCalamari;

        public ServerActionHandlerCalamariTargetPreconditionCheck(ITaskContext taskContext, ILocalCalamari localCalamari)
        {
            EnsureArg.IsNotNull(taskContext, "taskContext");
            EnsureArg.IsNotNull(localCalamari, "localCalamari");

            this.localCalamari = localCalamari;
            this.taskContext = taskContext;
        }
		
        public override string FailedMessage => null;
        public override string ScriptFragment => @"if ((Test-Path ""${env:TentacleHome}\Calamari\Local\{{CalamariVersion}}\Success.txt"") -eq $false)
{
	Write-Host ""##octopus[" + FailedServiceMessage + @"]""
	$PreconditionFailed=1
}";

        public override ScriptResult ResolvePreconditionFailure()
        {
            localCalamari.UpgradeCalamari(taskContext.CancellationToken);
            return ScriptResult.Nothing();
        }
    }
}
