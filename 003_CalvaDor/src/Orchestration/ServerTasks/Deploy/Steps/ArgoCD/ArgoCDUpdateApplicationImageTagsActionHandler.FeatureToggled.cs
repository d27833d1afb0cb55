/*
 * Defines the built-in Argo CD step that updates image tags, gated by an early-access feature
 * toggle. When the toggle is off, GetCommand returns a custom action that logs a warning and
 * reports success, so the step does nothing instead of failing the deployment. When the toggle is
 * on, it resolves a command-builder factory inside a unit of work and builds the Calamari command
 * for the image-update tool command set in the constructor. The toggle is read by blocking, both
 * here and for picker visibility.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public partial class ArgoCDUpdateApplicationImageTagsActionHandler : IActionHandler
{
    public ArgoCDUpdateApplicationImageTagsActionHandler(
        ArgoCDIntegrationEapFeatureToggle stepFeatureToggle,
        Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor)
    {
        // Fixes the Calamari tool command that every enabled run of this handler builds.
        toolCommand = KnownCalamariCommands.UpdateArgoCDAppImages;
        this.stepFeatureToggle = stepFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
    public string Id => ArgoCDActionNames.UpdateArgoCDApplicationImageTags;
    public string Name => "Update Argo CD Application Image Tags";
    public string Description => string.Empty;
    public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";
    /// <summary>
    /// Blocks on the toggle check each time the property is read.
    /// </summary>
    public bool ShowInStepTemplatePickerUI => stepFeatureToggle.IsEnabled().AsSync(); //Do not show this StepTemplate until the step is production ready
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public ActionHandlerCategory[] Categories => [ActionHandlerCategory.BuiltInStep, KubernetesConstants.ArgoCDActionHandlerCategory, KubernetesConstants.KubernetesActionHandlerCategory, ActionHandlerCategory.Featured];
    public IEnumerable<string> Features => [
        "Update image tags in your manifests",
        "Commit the changes to Git for Argo CD to deploy"
    ];

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        // Blocks on the async toggle check because GetCommand is synchronous.
        if (!stepFeatureToggle.IsEnabled().GetAwaiter().GetResult())
        {
            // The disabled path still returns success, so deployments that contain this step carry
            // on past it.
            return context.CustomActionCommand(new RunCustomAction(async (log, ct) =>
            {
                await Task.CompletedTask;
                log.Warn($"The {Name} has been temporarily disabled");
                return ActionHandlerResult.FromSuccess();
            }));
        }

        // The factory arrives as a parameter of the delegate, so it and the builder it creates are
        // made within that unit of work. The Lazy executor is only created on the enabled path.
        // CancellationToken.None means this work cannot be cancelled from here, and the call
        // blocks until the builder is ready.
        return unitOfWorkExecutor.Value.Execute(async (ArgoCDActionCommandBuilderFactory.Factory factoryFn, CancellationToken ct)
                => await factoryFn(taskLog).CreateArgoCommandBuilder(toolCommand, context, ct),
            CancellationToken.None,
            "Update Argo CD App Images")
            .GetAwaiter()
            .GetResult();
    }

}
