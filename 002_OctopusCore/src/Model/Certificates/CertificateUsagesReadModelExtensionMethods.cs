/*
 * Maps a variable set owner type to the matching certificate usage referrer type. Only Project and
 * LibraryVariableSet have a counterpart; any other value throws ArgumentOutOfRangeException.
 */
using System;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Model.Certificates;

public static class CertificateUsagesReadModelExtensionMethods
{
    public static CertificateUsageReferrerType ToCertificateUsageReferrerType(this VariableSetOwnerType ownerType)
    {
        return ownerType switch
        {
            VariableSetOwnerType.Project => CertificateUsageReferrerType.Project,
            VariableSetOwnerType.LibraryVariableSet => CertificateUsageReferrerType.LibraryVariableSet,
            _ => throw new ArgumentOutOfRangeException(nameof(ownerType), "Owner type can only be Project or LibraryVariableSet")
        };
    }
}
