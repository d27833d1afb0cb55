/*
 * Lists the account types: None plus four Kubernetes variants.
 */
namespace Octopus.Core.Resources
{
    public enum MultipleAccountType
    {
        None,
        KubernetesStandard,
        KubernetesAws,
        KubernetesAzure,
        KubernetesCertificate
    }
}
