/*
 * A licensing policy applies its rule to a check result builder.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public interface ILicensingPolicy
{
    void Apply(LicenseCheckResultBuilder resultBuilder);
}
