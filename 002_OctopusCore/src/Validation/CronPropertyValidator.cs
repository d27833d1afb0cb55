/*
 * Checks a string by trying to parse it as a cron expression. Any exception becomes a failure
 * carrying its message, under the context's property name.
 */
using FluentValidation;
using Octopus.Core.Util;

namespace Octopus.Core.Validation;

public class CronPropertyValidator : AbstractValidator<string>
{
    public CronPropertyValidator()
    {
        RuleFor(p => p).Custom((item, context) =>
        {
            try
            {
                CronExpressionParser.Parse(item);
            }
            catch (Exception e)
            {
                context.AddFailure(new FluentValidation.Results.ValidationFailure(context.PropertyName, e.Message));
            }
        });
    }
}
