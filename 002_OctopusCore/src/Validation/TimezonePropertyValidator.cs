/*
 * Validates a string as a time zone identifier by trying to look it up with TimeZoneConverter and
 * turning a failed lookup into a validation failure.
 */
using FluentValidation;
using FluentValidation.Results;

namespace Octopus.Core.Validation
{
    public class TimezonePropertyValidator : AbstractValidator<string>
    {
        public TimezonePropertyValidator()
        {
            RuleFor(p => p).Custom((item, context) =>
            {
                try
                {
                    TimeZoneConverter.TZConvert.GetTimeZoneInfo(item);
                }
                catch
                {
                    context.AddFailure(new ValidationFailure(context.PropertyName, $"The timezone '{item}' was not found"));
                }
            });
        }
    }
}
