// Stand-in for the Kubernetes extension library's Octopus.Kubernetes namespace (outside code that no registry here serves): written from this program's calls.
// The action type names are the ones the variables stand-in lists under SpecialVariables.Action.Kubernetes.
using Octopus.Variables.Special;

namespace Octopus.Kubernetes;

public static class KubernetesSpecialVariables
{
    public static class Action
    {
        public static class Kubernetes
        {
            /// <summary>
            /// Every Kubernetes step type: the kubectl script step, the deploy-object steps, Kustomize and Helm
            /// (the validator's "every Kubernetes deployment type"). Matched ordinally.
            /// </summary>
            public static readonly IReadOnlySet<string> AllActionTypes = new HashSet<string>(StringComparer.Ordinal)
            {
                SpecialVariables.Action.Kubernetes.RunKubectlScriptActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployContainersActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployRawYamlActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployServiceActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployIngressActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployConfigMapActionTypeName,
                SpecialVariables.Action.Kubernetes.DeploySecretActionTypeName,
                SpecialVariables.Action.Kubernetes.DeployWithKustomizeActionTypeName,
                SpecialVariables.Action.Kubernetes.HelmChartUpgradeActionTypeName
            };
        }
    }
}
