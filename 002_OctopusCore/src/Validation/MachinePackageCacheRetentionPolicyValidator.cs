/*
 * Validates a machine package cache retention policy; only the Quantities strategy has rules,
 * which require package and version counts and their units.
 */
using FluentValidation;
using Octopus.Core.Model.Policies;

namespace Octopus.Core.Validation
{
    public class MachinePackageCacheRetentionPolicyValidator : AbstractValidator<MachinePackageCacheRetentionPolicy>
    {
        public MachinePackageCacheRetentionPolicyValidator()
        {
            When(p => p.Strategy == MachinePackageCacheRetentionStrategy.Quantities, () =>
            {
                // Zero is the only count rejected here, since -1 serves as the keep-all value.
                RuleFor(p => p.QuantityOfPackagesToKeep)
                    .NotNull()
                    .NotEqual(0)
                    .WithMessage("Quantity of packages to keep must be a positive integer or -1 to keep all packages.");

                RuleFor(p => p.PackageUnit).NotNull();

                // Unlike packages, versions have no keep-all value, so the count must be at least
                // 1.
                RuleFor(p => p.QuantityOfVersionsToKeep)
                    .NotNull()
                    .GreaterThan(0)
                    .WithMessage("Quantity of versions to keep must be a positive integer.");

                RuleFor(p => p.VersionUnit).NotNull();
            });
        }
    }
}
