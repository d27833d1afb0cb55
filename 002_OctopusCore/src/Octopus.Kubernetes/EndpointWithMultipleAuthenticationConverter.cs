// Stand-in for the Kubernetes extension library's Octopus.Kubernetes namespace (outside code that no registry here serves): written from this program's calls.
// Reads a Kubernetes endpoint's authentication resource as the class its "AuthenticationType" names.
using CalvaDor.Extensibility.JsonConverters;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Kubernetes;

public class EndpointWithMultipleAuthenticationConverter : InheritedClassConverter<IEndpointWithMultipleAuthenticationResource, MultipleAccountType>
{
    protected override IDictionary<MultipleAccountType, Type> DerivedTypeMappings { get; } =
        new Dictionary<MultipleAccountType, Type>
        {
            { MultipleAccountType.KubernetesStandard, typeof(KubernetesStandardAccountAuthenticationResource) },
            { MultipleAccountType.KubernetesAws, typeof(KubernetesAwsAuthenticationResource) },
            { MultipleAccountType.KubernetesAzure, typeof(KubernetesAzureAuthenticationResource) },
            { MultipleAccountType.KubernetesCertificate, typeof(KubernetesCertificateAuthenticationResource) }
        };

    protected override string TypeDesignatingPropertyName => nameof(IEndpointWithMultipleAuthenticationResource.AuthenticationType);
}
