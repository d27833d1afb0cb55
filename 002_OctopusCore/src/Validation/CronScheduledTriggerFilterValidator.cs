/*
 * Validates cron trigger filters by requiring a non-empty expression and then trying to parse it.
 * Parse errors of the two caught exception types become failures on CronExpression that carry the
 * parser's message.
 */
using FluentValidation;
using NCrontab.Advanced.Exceptions;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Util;

namespace Octopus.Core.Validation;

public class CronScheduledTriggerFilterValidator : ScheduledTriggerFilterValidator<CronScheduledTriggerFilter>
{
    public CronScheduledTriggerFilterValidator()
    {
        RuleFor(p => p.CronExpression).NotEmpty();

        // Only FormatException and CrontabException are turned into failures; any other exception
        // from the parser propagates out of validation.
        RuleFor(p => p.CronExpression)
            .Custom((expression, context) =>
                    {
                        try
                        {
                            CronExpressionParser.Parse(expression);
                        }
                        catch (FormatException exception)
                        {
                            // The failure is keyed by the property name, so it shows against
                            // CronExpression.
                            context.AddFailure(nameof(CronScheduledTriggerFilter.CronExpression), exception.Message);
                        }
                        catch (CrontabException exception)
                        {
                            context.AddFailure(nameof(CronScheduledTriggerFilter.CronExpression), exception.Message);
                        }
                    }
            );
    }
}
