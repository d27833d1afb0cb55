/*
 * Checks SMTP settings only when a non-blank host is set; then the port must be above
 * SmtpPort.Zero and the sender address non-empty.
 */
using FluentValidation;
using Octopus.Core.Model.Smtp;

namespace Octopus.Core.Validation;

public class SmtpConfigurationValidator : AbstractValidator<SmtpConfiguration>, IDocumentValidator<SmtpConfiguration>
{
    public SmtpConfigurationValidator()
    {
        RuleFor(p => p.SmtpPort)
            .GreaterThan(SmtpPort.Zero)
            .When(p => !string.IsNullOrWhiteSpace(p.SmtpHost));

        RuleFor(p => p.SendEmailFrom)
            .NotEmpty()
            .When(p => !string.IsNullOrWhiteSpace(p.SmtpHost));
    }
}
