/*
 * Validation attribute that accepts a value only when it is a non-blank string that
 * CronExpressionParser can parse. IsValid sorts the value into one of four outcomes, and each
 * failure helper builds its message from the validation context. When the context has a member
 * name, the result also lists that name so the error attaches to the field; otherwise a generic
 * message is returned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Util;

namespace Octopus.Core.Resources.Validation
{
    public sealed class CronExpressionAttribute : ValidationAttribute
    {
        /// <summary>
        /// Null and whitespace strings fail rather than pass. The whitespace arm must stay above
        /// the general string arm, or "   " would reach the parser instead of getting the empty
        /// message.
        /// </summary>
        protected override ValidationResult IsValid(object? value, ValidationContext context)
            => value switch
            {
                null => EmptyExpressionFailure(context),
                string _ when string.IsNullOrWhiteSpace(value.ToString()) => EmptyExpressionFailure(context),
                string expression => TryParse(expression, context),
                _ => UnexpectedTypeFailure(context)
            };

        /// <summary>
        /// Reached for any non-string value, such as an int; the message names the declaring object
        /// type from the context.
        /// </summary>
        static ValidationResult UnexpectedTypeFailure(ValidationContext context) =>
            context.MemberName != null
                ? new ValidationResult($"Field {context.MemberName} is of type {context.ObjectType.Name}, which cannot be a CRON expression", new[] { context.MemberName })
                : new ValidationResult($"A field of type {context.ObjectType.Name} cannot be a CRON expression");

        /// <summary>
        /// Parsing is used only as a check, and the parsed result is discarded. Any exception the
        /// parser throws is turned into a failure whose text includes the exception message.
        /// </summary>
        static ValidationResult TryParse(string cronExpression, ValidationContext context)
        {
            try
            {
                CronExpressionParser.Parse(cronExpression);
                return ValidationResult.Success!;
            }
            catch (Exception e)
            {
                return InvalidCronExpressionFailure(context, e);
            }
        }

        /// <summary>
        /// Shared by the null case and the whitespace case, so both report the same error.
        /// </summary>
        static ValidationResult EmptyExpressionFailure(ValidationContext context) =>
            context.MemberName != null
                ? new ValidationResult($"The field {context.MemberName} must not be empty", new[] { context.MemberName })
                : new ValidationResult($"A CRON value was empty");

        static ValidationResult InvalidCronExpressionFailure(ValidationContext context, Exception exception) =>
            context.MemberName != null
                ? new ValidationResult($"The field {context.MemberName} is not a valid CRON expression: {exception.Message}",
                    new[] { context.MemberName })
                : new ValidationResult($"A CRON value was invalid: {exception.Message}");
    }
}
