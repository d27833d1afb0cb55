/*
 * Records that a machine was involved in a deployment, as one row per deployment and machine pair
 * with an integer id. Id has an internal setter, so an instance built with the constructor has Id
 * 0 until it is assigned, and its INamed name is then "0".
 */
using System.ComponentModel;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Model.Projects
{
    [DisplayName("Deployment Related Machine")]
    public class DeploymentRelatedMachine : IDocument<int>, IAmExcludedFromAuditFilterDocumentTypes
    {
        public DeploymentRelatedMachine(DeploymentId deploymentId, string machineId)
        {
            this.DeploymentId = deploymentId;
            this.MachineId = machineId;
        }

        string INamed.Name => Id.ToString();
        public int Id { get; internal set; }
        public DeploymentId DeploymentId { get; set; }
        public string MachineId { get; set; }
    }
}
