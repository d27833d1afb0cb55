/*
 * Decides, from the action context's variables, whether the deployment to the current environment
 * should create a pull request.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Execution;

public static class ArgoCDActionHandlerHelper
{
    public static bool ShouldCreatePullRequestForCurrentEnvironment(IActionHandlerContext context)
    {
        var environmentEvaluation = ArgoCDEnvironmentEvaluation.From(context.Variables);
        // Passes both the context's environment and the parent environment id read from the
        // variables; ArgoCDEnvironmentEvaluation decides how the two combine.
        return environmentEvaluation.ShouldCreatePullRequest(context.EnvironmentId.ToDeploymentEnvironmentId(),
            context.Variables.Get(SpecialVariables.Environment.ParentEnvironmentId).ToDeploymentEnvironmentId());
    }
}
