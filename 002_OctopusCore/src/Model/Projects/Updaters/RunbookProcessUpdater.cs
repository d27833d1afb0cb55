/*
 * Applies a client's runbook process resource to a runbook process in place and returns a deep
 * copy of the process as it was before.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects.Updaters;

public class RunbookProcessUpdater
{
    readonly ProcessStepConverter processStepConverter;

    public RunbookProcessUpdater(ProcessStepConverter processStepConverter)
    {
        this.processStepConverter = processStepConverter;
    }

    public async Task<RunbookProcess> UpdateProcess(RunbookProcess runbookProcess, RunbookProcessV2Resource resource, Project project, Runbook runbook, CancellationToken cancellationToken)
    {
        // The clone must be taken first. Conversion must run before ReplaceSteps because
        // ProcessStepConverter looks up existing V1 steps and actions on this same process to
        // carry over their properties.
        var oldProcess = runbookProcess.DeepClone();

        var steps = await processStepConverter.ConvertProcessElements(runbookProcess, resource.Steps, cancellationToken);
        runbookProcess.ReplaceSteps(steps);

        return oldProcess;
    }
}
