/*
 * Defines the built-in Argo CD step that renders manifests from templates and commits them, behind
 * the same early-access toggle as the image-tag step. With the toggle off, GetCommand returns a
 * custom action that only warns and succeeds. With the toggle on, it builds the Argo CD Calamari
 * command inside a unit of work. It then points file substitution at the Git input path, adds the
 * staged package argument, and appends the SubstituteInFiles feature to the action's enabled
 * features before the command is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public partial class ArgoCDUpdateApplicationManifestsActionHandler : IActionHandler
{
    public ArgoCDUpdateApplicationManifestsActionHandler(ArgoCDIntegrationEapFeatureToggle stepFeatureToggle,
        Lazy<IUnitOfWorkExecutor> unitOfWorkExecutor, ArgoCDActionCommandBuilderFactory.Factory argoCDActionCommandBuilderFactory)
    {
        toolCommand = KnownCalamariCommands.UpdateArgoCDAppManifests;
        this.stepFeatureToggle = stepFeatureToggle;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.argoCDActionCommandBuilderFactory = argoCDActionCommandBuilderFactory;
    }

    public string Id => ArgoCDActionNames.UpdateArgoCDApplicationManifests;
    public string Name => "Update Argo CD Application Manifests";
    public string Description => string.Empty;
    public string Keywords => "argo;image;argocd;k8s;kubernetes;helm";
    public bool ShowInStepTemplatePickerUI => stepFeatureToggle.IsEnabled().AsSync(); //Do not show this StepTemplate until the step is production ready
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public ActionHandlerCategory[] Categories => [ActionHandlerCategory.BuiltInStep, KubernetesConstants.ArgoCDActionHandlerCategory, KubernetesConstants.KubernetesActionHandlerCategory, ActionHandlerCategory.Featured];
    public IEnumerable<string> Features => [
        "Generate manifests from templates using Octopus variables",
        "Commit new or updated manifests to Git for Argo CD to deploy"
    ];

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        // Blocks on the toggle check. When the step is disabled it logs a warning and succeeds
        // instead of running.
        if (!stepFeatureToggle.IsEnabled().GetAwaiter().GetResult())
        {
            return context.CustomActionCommand(new RunCustomAction(async (log, ct) =>
            {
                await Task.CompletedTask;
                log.Warn($"The {Name} has been temporarily disabled");
                return ActionHandlerResult.FromSuccess();
            }));
        }

        // Built inside a blocking unit of work with the factory injected into the delegate. The
        // returned builder is extended below after the unit of work has completed.
        var builder = unitOfWorkExecutor.Value.Execute(async (ArgoCDActionCommandBuilderFactory.Factory factoryFn, CancellationToken ct)
                => await factoryFn(taskLog).CreateArgoCommandBuilder(toolCommand, context, ct),
            CancellationToken.None,
            "Update Argo CD App Manifsts")
            .GetAwaiter()
            .GetResult();

        //See SubstituteInFilesConvention.AddSubstituteVariablesInFilesScript and SubstituteInFiles.Run
        var packagePath = context.Variables.Get(SpecialVariables.Action.Git.InputPath, null) ?? string.Empty;
        // A missing Git input path becomes an empty string, so the substitution targets variable
        // is set on every enabled run.
        builder.WithVariable(KnownVariables.Action.SubstituteInFiles.Targets, packagePath);

        // Added on every enabled run, whether or not an input path was found.
        builder.WithStagedPackageArgument();

        // If the existing enabled features yield A and B, the result is
        // "A,B,Octopus.Features.SubstituteInFiles". If they yield nothing, the result is just that
        // one feature. Concat does not remove duplicates, so a list that already names
        // SubstituteInFiles ends up naming it twice.
        var enabledFeatures = string.Join(",", context.Variables.GetStrings(KnownVariables.Action.EnabledFeatures).Concat(["Octopus.Features.SubstituteInFiles"]));

        // Sets the action's enabled features on the command to the extended list, so Calamari runs
        // file substitution alongside the features that were already enabled.
        builder.WithVariable(KnownVariables.Action.EnabledFeatures, string.Join(",", enabledFeatures));
        return builder;
    }
}
