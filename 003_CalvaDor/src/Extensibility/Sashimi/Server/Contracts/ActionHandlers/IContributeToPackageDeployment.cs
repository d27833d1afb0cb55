using System;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// Asked by the package deployment step, for the target type it runs against, whether that target
/// takes the default deploy-package command, skips the package, or is handled by another step.
/// </summary>
public interface IContributeToPackageDeployment
{
    PackageContributionResult Contribute(DeploymentTargetType deploymentTargetType, IActionHandlerContext context, ITaskLog taskLog);
}

/// <summary>
/// A contributor's answer: one of the three results below.
/// </summary>
public abstract class PackageContributionResult
{
    public static PackageContributionResult DoDefaultPackageDeployment() => new DoDefaultPackageDeploymentContributionResult();

    public static PackageContributionResult SkipPackageDeployment() => new SkipPackageDeploymentContributionResult();
}

/// <summary>
/// The contributor leaves the target to the default deploy-package command.
/// </summary>
public class DoDefaultPackageDeploymentContributionResult : PackageContributionResult
{
}

/// <summary>
/// No package is deployed to the target; the step still succeeds.
/// </summary>
public class SkipPackageDeploymentContributionResult : PackageContributionResult
{
}

/// <summary>
/// The step's command comes from the action handler of the given type instead.
/// </summary>
public class RedirectToHandlerContributionResult : PackageContributionResult
{
    public RedirectToHandlerContributionResult(Type handler)
    {
        Handler = handler;
    }

    public Type Handler { get; }
}
