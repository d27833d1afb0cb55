/*
 * Full view of one manifest as returned by the by-id request. It holds the Kubernetes identity
 * (name, namespace, group, version, kind), the deployment or runbook run and step that produced
 * it, the machine, and the manifest content text. Every value comes through the constructor into
 * get-only properties.
 */
using CalvaDor.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection.Bff.MessageContracts
{
    public class KubernetesResourceManifestResource
    {
        /// <summary>
        /// Twelve positional arguments, five of them plain strings (group, version, kind, machine
        /// name, content); two strings passed in swapped order still compile, so match call sites
        /// against this order.
        /// </summary>
        public KubernetesResourceManifestResource(KubernetesResourceManifestId id, KubernetesResourceName kubernetesObjectName, KubernetesNamespace kubernetesObjectNamespace, string kubernetesResourceGroup, string kubernetesResourceVersion, string kubernetesResourceKind, DeploymentId deploymentId, RunbookRunId runbookRunId, DeploymentActionId deploymentActionId, MachineId machineId, string machineName, string manifestContent)
        {
            Id = id;
            KubernetesObjectName = kubernetesObjectName;
            KubernetesObjectNamespace = kubernetesObjectNamespace;
            KubernetesResourceGroup = kubernetesResourceGroup;
            KubernetesResourceVersion = kubernetesResourceVersion;
            KubernetesResourceKind = kubernetesResourceKind;
            DeploymentId = deploymentId;
            RunbookRunId = runbookRunId;
            DeploymentActionId = deploymentActionId;
            MachineId = machineId;
            MachineName = machineName;
            ManifestContent = manifestContent;
        }

        public KubernetesResourceManifestId Id { get; }
        public KubernetesResourceName KubernetesObjectName { get; }
        public KubernetesNamespace KubernetesObjectNamespace { get; }
        /// <summary>
        /// Group, version and kind are plain strings, unlike the name and namespace, which use tiny
        /// types.
        /// </summary>
        public string KubernetesResourceGroup { get; }
        public string KubernetesResourceVersion { get; }
        public string KubernetesResourceKind { get; }
        /// <summary>
        /// Both a DeploymentId and a RunbookRunId are carried, and nothing in this type requires
        /// either one to be set.
        /// </summary>
        public DeploymentId DeploymentId { get; }
        public RunbookRunId RunbookRunId { get; }
        public DeploymentActionId DeploymentActionId { get; }
        public MachineId MachineId { get; }
        public string MachineName { get; }
        /// <summary>
        /// Holds whatever string the constructor was given; this type applies no masking of its
        /// own.
        /// </summary>
        public string ManifestContent { get; }
    }
}
