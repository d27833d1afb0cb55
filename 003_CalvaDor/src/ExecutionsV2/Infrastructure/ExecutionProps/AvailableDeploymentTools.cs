/*
 * Resolves requested deployment-tool ids against a fixed list of tools, which the constructor
 * copies into a list.
 */
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class AvailableDeploymentTools
    {
        readonly List<IDeploymentTool> deploymentTools;

        public AvailableDeploymentTools(IEnumerable<IDeploymentTool> deploymentTools)
        {
            this.deploymentTools = deploymentTools.ToList();
        }

        public IEnumerable<IDeploymentTool> GetDeploymentTools(IEnumerable<DeploymentToolId> deploymentToolIds)
        {
            // Inner join in the order of the requested ids: an id with no matching tool yields
            // nothing, and a repeated id yields its tool once per occurrence.
            return deploymentToolIds.Join(deploymentTools, id => id, d => d.Id, (id, d) => d);
        }
    }
}
