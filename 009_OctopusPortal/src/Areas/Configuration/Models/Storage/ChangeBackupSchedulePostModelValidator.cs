/*
 * Checks the backup form on ChangeBackupScheduleViewModel: the directory must pass BeAValidPath,
 * and the hours must be in range.
 */
using FluentValidation;

namespace Octopus.Portal.Areas.Configuration.Models.Storage
{
    public partial class ChangeBackupSchedulePostModelValidator : AbstractValidator<ChangeBackupScheduleViewModel>
    {
        public ChangeBackupSchedulePostModelValidator()
        {
            RuleFor(m => m.BackupToDirectory).Must(BeAValidPath).WithMessage("Please enter a valid, fully-qualified backup directory path");
            // 0–23 matches the 24 start options, one per hour of the day.
            RuleFor(m => m.StartingFrom).InclusiveBetween(0, 23).WithMessage("Please select a valid starting time");
            // Any whole number from 1 to 48 passes, including values such as 6 that the repeat
            // list does not offer.
            RuleFor(m => m.BackupEvery).InclusiveBetween(1, 48).WithMessage("Please select a valid repeat time, between 1 and 48 hours");
        }
    }
}
