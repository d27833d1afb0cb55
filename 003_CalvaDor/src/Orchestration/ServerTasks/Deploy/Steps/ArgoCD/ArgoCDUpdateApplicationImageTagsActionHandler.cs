/*
 * Registers a built-in step that updates container image tags in Argo CD application manifests.
 * The handler builds nothing itself: the constructor fixes the tool command, and GetCommand passes
 * that command, the step context and the task log to the injected command builder factory. The
 * step runs only on the server and never on a deployment target.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDUpdateApplicationImageTagsActionHandler : IActionHandler
{
    public ArgoCDUpdateApplicationImageTagsActionHandler(
        ArgoCDActionCommandBuilderFactory commandBuilderFactory)
    {
        // Set once here and never reassigned, so every GetCommand call sends the factory the same
        // update-images command name.
        this.toolCommand = KnownCalamariCommands.UpdateArgoCDAppImages;
        this.commandBuilderFactory = commandBuilderFactory;
    }
    string toolCommand;
    readonly ArgoCDActionCommandBuilderFactory commandBuilderFactory;

    public string Id => ArgoCDActionNames.UpdateArgoCDApplicationImageTags;
    public string Name => "Update Argo CD Application Image Tags";
    public string Description => string.Empty;
    public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";
    public bool ShowInStepTemplatePickerUI => true;
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    /// <summary>
    /// A new array is built on each read, so a caller that changes the returned array does not
    /// affect later reads.
    /// </summary>
    public ActionHandlerCategory[] Categories => new[]
    {
        ActionHandlerCategory.BuiltInStep,
        KubernetesConstants.ArgoCDActionHandlerCategory,
        KubernetesConstants.KubernetesActionHandlerCategory,
        ActionHandlerCategory.Featured
    };
    public IEnumerable<string> Features =>
    [
        "Update image tags in your manifests",
        "Commit the changes to Git for Argo CD to deploy"
    ];

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        // The factory's result is returned unchanged, so any validation or argument building
        // happens there.
        return commandBuilderFactory.CreateArgoCommandBuilder(toolCommand, context, taskLog);
    }
}
