using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Holds the id of a kubernetes monitor installation as a string, compared without regard to case.
/// </summary>
public class KubernetesMonitorInstallationId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public KubernetesMonitorInstallationId(string value) : base(value)
    {
    }
}

public static class KubernetesMonitorInstallationIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static KubernetesMonitorInstallationId? ToKubernetesMonitorInstallationId(this string? value) => value == null ? null : new KubernetesMonitorInstallationId(value);

    /// <summary>
    /// A monitor installation signs in as the gRPC client of the same id.
    /// </summary>
    public static CalvaDor.MessageContracts.Grpc.GrpcClientId ToGrpcClientId(this KubernetesMonitorInstallationId installationId) => new(installationId.Value);
}
