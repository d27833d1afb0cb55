using System.Collections.Immutable;
using CalvaDor.Extensibility.HostServices.Model;
using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

public static class PackageReferenceValidationExtensionMethods
{
    /// <summary>
    /// Fails with the message given unless one of the packages is the primary package (the one
    /// without a name).
    /// </summary>
    public static IRuleBuilderOptions<T, IEnumerable<PackageReference>> MustHavePrimaryPackage<T>(
        this IRuleBuilder<T, IEnumerable<PackageReference>> ruleBuilder,
        string errorMessage)
    {
        return ruleBuilder.Must(packages => packages.Any(p => p.IsPrimaryPackage)).WithMessage(errorMessage);
    }
}
