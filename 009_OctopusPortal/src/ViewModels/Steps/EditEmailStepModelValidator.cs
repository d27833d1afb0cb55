/*
 * Defines the FluentValidation rules for the email-step form: name, To, subject and body are
 * required, and To, Cc and Bcc must each parse as an address list.
 */
using System;
using System.Net.Mail;
using FluentValidation;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditEmailStepModelValidator : AbstractValidator<EditEmailStepModel>
    {
        public EditEmailStepModelValidator()
        {
            RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
            RuleFor(m => m.To).NotEmpty().WithMessage("Please enter at least one recipient.");
            RuleFor(m => m.To).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
            RuleFor(m => m.Cc).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
            RuleFor(m => m.Bcc).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
            RuleFor(m => m.Subject).NotEmpty().WithMessage("Please enter a subject for the message.");
            RuleFor(m => m.Body).NotEmpty().WithMessage("Please enter a body for the message.");
        }

        private static bool BeValidEmails(string recipients)
        {
            // Blank counts as valid, so Cc and Bcc may be left empty; an empty To is still
            // rejected by its own NotEmpty rule.
            if (string.IsNullOrWhiteSpace(recipients))
                return true;

            try
            {
                new MailMessage().To.Add(recipients);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
