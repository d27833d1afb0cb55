// Stand-in for the Kubernetes extension library's Octopus.Kubernetes namespace (outside code that no registry here serves): written from this program's calls.
// Reads a stored Kubernetes endpoint's authentication as the model class its "AuthenticationType" names.
using CalvaDor.Extensibility.JsonConverters;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;

namespace Octopus.Kubernetes;

public class EndpointWithMultipleAuthenticationResolver : InheritedClassConverter<IEndpointWithMultipleAuthentication, MultipleAccountType>
{
    protected override IDictionary<MultipleAccountType, Type> DerivedTypeMappings { get; } =
        new Dictionary<MultipleAccountType, Type>
        {
            { MultipleAccountType.KubernetesStandard, typeof(KubernetesStandardAccountAuthentication) },
            { MultipleAccountType.KubernetesAws, typeof(KubernetesAwsAuthentication) },
            { MultipleAccountType.KubernetesAzure, typeof(KubernetesAzureAuthentication) },
            { MultipleAccountType.KubernetesCertificate, typeof(KubernetesCertificateAuthentication) }
        };

    protected override string TypeDesignatingPropertyName => nameof(IEndpointWithMultipleAuthentication.AuthenticationType);
}
