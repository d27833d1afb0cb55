/*
 * Validation rules for the retention policy form. A name is required, and each quantity must be
 * above zero unless its keep-all flag is set.
 */
using FluentValidation;

namespace Octopus.Portal.Areas.Configuration.Models.RetentionPolicies
{
    public class EditRetentionPolicyViewModelValidator : AbstractValidator<EditRetentionPolicyViewModel>
    {
        public EditRetentionPolicyViewModelValidator()
        {
            RuleFor(vm => vm.Name)
              .NotEmpty()
              .WithMessage("Please give the release policy a name.");

            // For example, TentacleKeepAll false with quantity 0 fails. TentacleKeepAll true with
            // quantity 0 passes, because the When turns the rule off.
            RuleFor(vm => vm.TentacleQuantity)
                .GreaterThan(0)
                .When(e => !e.TentacleKeepAll)
                .WithMessage("Please keep at least one previous deployment");

            // The two release quantities are stored in days by SaveRetentionPolicyCommand, which
            // is why these messages mention days.
            RuleFor(vm => vm.DeployedQuantity)
                .GreaterThan(0)
                .When(e => !e.DeployedKeepAll)
                .WithMessage("Please keep at least one days worth of releases");

            RuleFor(vm => vm.UndeployedQuantity)
                .GreaterThan(0)
                .When(e => !e.UndeployedKeepAll)
                .WithMessage("Please keep at least one days worth of releases");

        }
    }
}
