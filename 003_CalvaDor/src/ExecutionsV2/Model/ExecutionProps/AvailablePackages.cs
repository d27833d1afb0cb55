using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    /// <summary>
    /// Chooses package versions for a run from lists already sorted by priority, so the first match
    /// by package id wins.
    /// </summary>
    public class AvailablePackages
    {
        readonly IReadOnlyCollection<AvailablePackageVersion> calamariVersionsInPriorityOrder;
        readonly IReadOnlyCollection<AvailablePackageVersion> toolPackageVersionsInPriorityOrder;

        public AvailablePackages(
            IReadOnlyCollection<AvailablePackageVersion> calamariVersionsInPriorityOrder,
            IReadOnlyCollection<AvailablePackageVersion> toolPackageVersionsInPriorityOrder)
        {
            this.calamariVersionsInPriorityOrder = calamariVersionsInPriorityOrder;
            this.toolPackageVersionsInPriorityOrder = toolPackageVersionsInPriorityOrder;
        }

        public string GetVersion(CalamariFlavour calamari)
        {
            var available = calamariVersionsInPriorityOrder.FirstOrDefault(p => p.PackageId == calamari.Id);
            if (available != null)
                return available.Version;

            // A Calamari flavour with no matching bundled version cannot run, so this throws
            // instead of returning null.
            throw new Exception("Bundled Calamari not found");
        }

        public string GetVersion(DeploymentToolPackage toolPackage)
        {
            // The list given is the Max version of the selected packages alongside the target in the order of
            // the priority of the feeds they are coming from. Also, a list of selected packages for each tool
            // should only return a single version for that package.
            var available = toolPackageVersionsInPriorityOrder.FirstOrDefault(p => p.PackageId == toolPackage.Id);
            if (available != null)
                return available.Version;
            // With no feed-selected version, a step package tool falls back to its own declared
            // version.
            if (toolPackage.Tool is StepPackageDeploymentTool stepPackageDeploymentTool)
                return stepPackageDeploymentTool.Version;
            // Callers must handle null, meaning no version could be chosen for this tool.
            return null;
        }
    }
}
