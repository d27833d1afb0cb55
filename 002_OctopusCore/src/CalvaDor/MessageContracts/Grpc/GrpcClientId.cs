using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Grpc;

/// <summary>
/// Holds the id of a grpc client as a string, compared without regard to case.
/// </summary>
public class GrpcClientId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public GrpcClientId(string value) : base(value)
    {
    }
}

public static class GrpcClientIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static GrpcClientId? ToGrpcClientId(this string? value) => value == null ? null : new GrpcClientId(value);
}
