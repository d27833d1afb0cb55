using System;
using System.Collections.Generic;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

/// <summary>
/// Kept only so that existing processes that use this action type still resolve to a handler;
/// running it always fails.
/// </summary>
public class ArgoCDUpdateApplicationFromTemplateDeprecated : IActionHandler
{
    /// <summary>
    /// Deprecated old action handler. This will _not_ be shown in the library picker, and is also not shown in RUN.
    /// </summary>
    public ArgoCDUpdateApplicationFromTemplateDeprecated()
    {
    }

    public string Id => ArgoCDActionNames.UpdateArgoCDAppsFromTemplate;
    public string Name => "Update Argo CD Application Manifests - Deprecated";
    public string Description => "This step is deprecated, please use 'Update Argo CD Application Manifests' instead";
    public string Keywords => "";
    /// <summary>
    /// Hidden from the picker, with no categories or features, so no new step of this type can be
    /// added.
    /// </summary>
    public bool ShowInStepTemplatePickerUI => false;
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();

    public IEnumerable<string> Features => Array.Empty<string>();

    /// <summary>
    /// Never returns a command; the nullable return type is never used here.
    /// </summary>
    public IActionHandlerCommand? GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        // Make sure the failure message in the TaskLog, because the processor will only show the exception message.
        var errorMessage = "This step has been deprecated, please replace this step with a \"Update ArgoCD Application Manifests\" step.";
        // Logged first so that the reason appears in the task log, and then thrown with the same
        // text so the step fails.
        taskLog.Error(errorMessage);

        // Fail the step by throwing an exception.
        throw new Exception(errorMessage);
    }
}
