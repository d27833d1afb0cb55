using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds either the id or the name of a package reference as a string, compared without regard to case.
/// </summary>
public class PackageReferenceIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public PackageReferenceIdOrName(string value) : base(value)
    {
    }
}

public static class PackageReferenceIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static PackageReferenceIdOrName? ToPackageReferenceIdOrName(this string? value) => value == null ? null : new PackageReferenceIdOrName(value);
}
