/*
 * Summary of one manifest, used both in the summaries response and inside diff entries. It has the
 * same fields as KubernetesResourceManifestResource plus ResourceStatus, and likewise takes every
 * value through its constructor into get-only properties.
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
    public class KubernetesResourceManifestSummaryResource
    {
        /// <summary>
        /// Thirteen positional arguments, six of them plain strings (group, version, kind, machine
        /// name, content, status); two strings passed in swapped order still compile, so check call
        /// sites against this order.
        /// </summary>
        public KubernetesResourceManifestSummaryResource(KubernetesResourceManifestId id, KubernetesResourceName kubernetesObjectName, KubernetesNamespace kubernetesObjectNamespace, string kubernetesResourceGroup, string kubernetesResourceVersion, string kubernetesResourceKind, DeploymentId deploymentId, RunbookRunId runbookRunId, DeploymentActionId deploymentActionId, MachineId machineId, string machineName, string manifestContent, string resourceStatus)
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
            ResourceStatus = resourceStatus;
        }

        public KubernetesResourceManifestId Id { get; }
        public KubernetesResourceName KubernetesObjectName { get; }
        public KubernetesNamespace KubernetesObjectNamespace { get; }
        public string KubernetesResourceGroup { get; }
        public string KubernetesResourceVersion { get; }
        public string KubernetesResourceKind { get; }
        /// <summary>
        /// Both a DeploymentId and a RunbookRunId are carried; this type does not require either
        /// one to be set.
        /// </summary>
        public DeploymentId DeploymentId { get; }
        public RunbookRunId RunbookRunId { get; }
        public DeploymentActionId DeploymentActionId { get; }
        public MachineId MachineId { get; }
        public string MachineName { get; }
        /// <summary>
        /// The full manifest content string is carried even in a summary, so each diff entry that
        /// holds a summary also carries that content next to its unified diff.
        /// </summary>
        public string ManifestContent { get; }
        /// <summary>
        /// ResourceStatus is a free-form string; this type does not limit its values.
        /// </summary>
        public string ResourceStatus { get; }
    }
}
