/*
 * Holds the package versions resolved for a deployment: Calamari, OctoDiff, a list of extra tools
 * and a platform string. Callers look up a package by tool id, and the Calamari and OctoDiff
 * entries are checked before the tool list.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.ExecutionsV2.Model
{
    public class ResolvedDeploymentPackages
    {
        public ResolvedDeploymentPackages(CalamariPackageVersion calamari, OctoDiffPackageVersion octoDiff, IReadOnlyList<DeploymentToolPackageVersion> tools, string platform)
        {
            Calamari = calamari;
            OctoDiff = octoDiff;
            Tools = tools;
            Platform = platform;
        }

        public CalamariPackageVersion Calamari { get; }
        public OctoDiffPackageVersion OctoDiff { get; }
        public IReadOnlyList<DeploymentToolPackageVersion> Tools { get; }
        public string Platform { get; }

        /// <summary>
        /// Calamari and OctoDiff are dereferenced unconditionally, so both must be non-null. When
        /// an id matches Calamari's, Calamari wins over any tool with the same id; among Tools the
        /// first match is returned, and the default value comes back if nothing matches.
        /// </summary>
        public IDeploymentPackageVersion GetDeploymentPackageVersion(string toolId)
        {
            if (toolId == Calamari.ToolId)
                return Calamari;

            if (toolId == OctoDiff.ToolId)
                return OctoDiff;

            return Tools.FirstOrDefault(t => t.Package.Tool.ToolId == toolId);
        }
    }
}
