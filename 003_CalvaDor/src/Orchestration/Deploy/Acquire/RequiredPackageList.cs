using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Shared;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using Nevermore;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    /// <summary>
    /// Lists the packages needed by every action that is not skipped; actions without a package are
    /// left out.
    /// </summary>
    public class RequiredPackageList : Collection<PackageRequiredByAction>    
    {
        public static RequiredPackageList CreateFromPlan(DeploymentPlan deploymentPlan, IMachineFinder machineFinder)
        {
            var packageList = new RequiredPackageList();

            // Skipped actions are filtered before ToArray, so their variables are never read.
            var requiredPackages = deploymentPlan.Process.GetPackageActions()
                .Where(deploymentAction => !deploymentPlan.Deployment.SkipActions.Contains(deploymentAction.Id))
                .ToArray()
                .Select(deploymentAction => new { deploymentAction, actionVariables = deploymentPlan.Manifest.GetVariableDefinitions(deploymentAction) })
                .Select(a => GetRequiredPackageOrNull(deploymentPlan, a.deploymentAction, a.actionVariables, machineFinder))
                .Where(requiredPackage => requiredPackage != null);

            foreach (var requiredPackage in requiredPackages)
                packageList.Add(requiredPackage);

            return packageList;
        }

        static PackageRequiredByAction GetRequiredPackageOrNull(
            DeploymentPlan deploymentPlan, DeploymentAction action, VariableDictionary actionVariables, 
            IMachineFinder machineFinder)
        {
            // A null identifier means the action is skipped by variable or names no package.
            var identifier = GetPackageIdentifierForActionOrNull(action, actionVariables);

            if (identifier == null)
                return null;

            var targetRoles = actionVariables.GetStrings(SpecialVariables.Action.TargetRoles);

            // if this has no roles, it is only deployed to the calvador
            // if this is an ActionType that can only be executed on the CalvaDor (configured from the deploymentAction class), it is only run on the CalvaDor no matter the config
            // if this is a script type, and configured to RunOnServer, it is only run on the CalvaDor no matter the config

            if (action.OnlyExecutesOnServer() || !targetRoles.Any() || (action.IsScriptAction() && actionVariables.GetFlag(SpecialVariables.Action.RunOnServer, false)))
            {
                return new PackageRequiredByAction(
                    action.Id,
                    identifier,
                    false,
                    targetRoles, 
                    isRequiredOnServer: true,
                    isRawScripting: false,
                    requiredOnDeploymentTargets: new List<Machine>());
            }

            // targetRoles is never empty here, because an empty list returned earlier.
            var machines = targetRoles.Any() ? machineFinder.FindAll(deploymentPlan.CreateMachineCriteria(new ReferenceCollection(targetRoles))) : new List<Machine>();

            // Machines with communication style None are handled on the server, not as targets.
            var serverMachines = machines.Where(t => t.Endpoint.CommunicationStyle == CommunicationStyle.None).ToList();

            var nonServerMachines = machines.Except(serverMachines).ToList();

            // only download on the target if we have machines that are not the server and the script needs it, or the action tells us (eg. Tomcat windows install)
            var downloadOnDeploymentTarget = nonServerMachines.Any() && 
                                             (actionVariables.GetFlag(SpecialVariables.Action.Package.ShouldDownloadOnTentacle, false) ||
                                              action.MustDownloadPackgeOnTarget());

            // we run on the server, if we have any machines on the server OR there are no roles
            var isRequiredOnServer = serverMachines.Any() || !targetRoles.Any();

            // Only read for the target path; server-only entries always record false.
            var isRawScripting = actionVariables.GetFlag(SpecialVariables.UseRawScript, false);
            return new PackageRequiredByAction(action.Id, identifier, downloadOnDeploymentTarget, targetRoles, isRequiredOnServer, isRawScripting, requiredOnDeploymentTargets: nonServerMachines);
        }

        static PackageIdentifier GetPackageIdentifierForActionOrNull(DeploymentAction action, VariableDictionary actionVariables)
        {
            // The skip flag is looked up under this action's name, so a skip variable for one
            // action does not hide another.
            if (actionVariables.GetFlag(SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.IsSkipped, action.Name)))
                return null;

            var packageId = actionVariables.Get(SpecialVariables.Action.Package.PackageId);

            // Having no package ID is normal for an action without a package, while a missing
            // version or feed counts as a configuration error and fails the deployment.
            if (string.IsNullOrWhiteSpace(packageId))
                return null;

            var packageFeedVersion = actionVariables.Get(SpecialVariables.Action.Package.PackageVersion);

            if (string.IsNullOrWhiteSpace(packageFeedVersion))
            {
                throw new ControlledFailureException($"The package '{packageId}' is required by '{action.Name}', but no version has been specified.");
            }

            var packageFeedId = actionVariables.Get(SpecialVariables.Action.Package.FeedId);

            if (string.IsNullOrWhiteSpace(packageFeedId))
            {
                throw new ControlledFailureException($"The package '{packageId}' is required by '{action.Name}', but no package feed has been specified.");
            }

            return new PackageIdentifier(packageId, packageFeedVersion, packageFeedId);
        }
    }
}
