using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

[SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Based on SCIM 2.0 RFC https://datatracker.ietf.org/doc/html/rfc7644#section-3.5.2")]
public enum OperationType
{
    Add,
    Remove,
    Replace
}
