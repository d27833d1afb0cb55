/*
 * Replaces a runbook process's steps with ones converted from an incoming resource. It returns a
 * deep clone taken before the change, so the caller keeps the earlier state.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Projects.Updaters;

public class RunbookProcessUpdater
{
    private readonly ProcessStepConverter processStepConverter;

    public RunbookProcessUpdater(ProcessStepConverter processStepConverter)
    {
        this.processStepConverter = processStepConverter;
    }

    public async Task<RunbookProcess?> UpdateProcess(RunbookProcess runbookProcess, RunbookProcessV2Resource resource, Project project, Runbook runbook, CancellationToken cancellationToken)
    {
        // The clone has to come first, because the converter reads stored steps from
        // runbookProcess and ReplaceSteps then changes it.
        var oldProcess = runbookProcess.DeepClone();
        var steps = await processStepConverter.ConvertProcessElements(runbookProcess, resource.Steps, cancellationToken);
        runbookProcess.ReplaceSteps(steps);
        // The pre-change copy is returned, not the updated process.
        return oldProcess;
    }
}
