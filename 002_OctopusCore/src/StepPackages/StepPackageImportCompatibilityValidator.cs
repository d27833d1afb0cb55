/*
 * Scans every deployment process and then every runbook process the delegates yield for
 * step-package steps whose package identifier is missing from the registry. Each failing process
 * gets one fatal log line naming its project, and its runbook for runbook processes. The exception
 * is thrown only after both scans have finished, so one run reports every incompatible process.
 * Projects and runbooks are looked up through the supplied functions only for processes that fail.
 * A clean scan returns without logging anything.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Core.Properties;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;

namespace Octopus.Core.StepPackages;

public static class StepPackageImportCompatibilityValidator
{
    public static void Validate(Func<IEnumerable<DeploymentProcess>> deploymentProcessProviderFunc,
        Func<IEnumerable<RunbookProcess>> runbookProcessProviderFunc,
        Func<string, Project> getProjectFunc,
        Func<string, Runbook> getRunbookFunc,
        IStepPackageRegistry stepPackageRegistry,
        ITaskLog taskLog)
    {
        // Failures are gathered first and logged afterwards, so every deployment process is
        // checked before any fatal line for deployments is written.
        var failedDeploymentProcesses = new List<DeploymentProcessUsingAStepPackage>();

        foreach (var deploymentProcess in deploymentProcessProviderFunc())
        {
            var incompatibleStepPackages = FindIncompatibleStepPackages(stepPackageRegistry, deploymentProcess);

            if (incompatibleStepPackages.Count > 0)
                failedDeploymentProcesses.Add(new DeploymentProcessUsingAStepPackage(
                    getProjectFunc(deploymentProcess.ProjectId.Value), incompatibleStepPackages));
        }

        // The identifiers are joined with commas. For example, two missing packages produce one
        // line listing both after the project name.
        foreach (var (project, incompatibleStepPackages) in failedDeploymentProcesses)
            taskLog.Fatal($"Project '{project.Name}' is using an incompatible step package(s) {string.Join(',', incompatibleStepPackages)}");

        var failedRunbookProcesses = new List<RunbookProcessUsingAStepPackage>();

        foreach (var runbookProcess in runbookProcessProviderFunc())
        {
            var incompatibleStepPackages = FindIncompatibleStepPackages(stepPackageRegistry, runbookProcess);

            if (incompatibleStepPackages.Count > 0)
                failedRunbookProcesses.Add(new RunbookProcessUsingAStepPackage(
                    getProjectFunc(runbookProcess.ProjectId.Value),
                    getRunbookFunc(runbookProcess.RunbookId),
                    incompatibleStepPackages));
        }

        foreach (var (project, runbook, incompatibleStepPackages) in failedRunbookProcesses)
            taskLog.Fatal($"Runbook '{runbook.Name}' in project '{project.Name}' is using an incompatible step package(s) {string.Join(',', incompatibleStepPackages)}");

        // With no failures in either list the method returns normally. A single failing process is
        // enough to abort with a controlled failure after all of them have been logged.
        if (failedDeploymentProcesses.Count > 0 || failedRunbookProcesses.Count > 0)
            throw new ControlledFailureException($"Some projects contain steps that are not compatible with the current version of Octopus Deploy {OctopusApplication.InformationalVersion}");
    }

    /// <summary>
    /// Checks only actions flagged as coming from a step package. For each one it builds an
    /// identifier from the action's package id and version, and keeps it when the registry does not
    /// contain it. Nothing is de-duplicated, so two actions using the same missing package add it
    /// twice. An empty list means the process is compatible.
    /// </summary>
    public static List<StepPackageIdentifier> FindIncompatibleStepPackages(IStepPackageRegistry stepPackageRegistry, IHaveSteps process)
    {
        var incompatibleStepPackages = new List<StepPackageIdentifier>();

        foreach (var action in process.AllActions)
        {
            if (action.IsFromStepPackage())
            {
                var identifier = StepPackageIdentifier.Create(action.StepPackageId, action.StepPackageVersion);

                if (!stepPackageRegistry.Contains(identifier))
                    incompatibleStepPackages.Add(identifier);
            }
        }

        return incompatibleStepPackages;
    }

    /// <summary>
    /// These positional records let the logging loops deconstruct each failure into its project,
    /// its runbook where there is one, and its missing identifiers.
    /// </summary>
    record DeploymentProcessUsingAStepPackage(Project Project, List<StepPackageIdentifier> StepPackages);

    record RunbookProcessUsingAStepPackage(Project Project, Runbook Runbook, List<StepPackageIdentifier> StepPackages);
}
