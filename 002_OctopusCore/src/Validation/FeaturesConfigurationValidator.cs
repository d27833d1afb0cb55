/*
 * Checks the help sidebar support link and its label, each only when relevant text is present.
 */
using FluentValidation;
using Octopus.Core.Model.Features;

namespace Octopus.Core.Validation
{
    public class FeaturesConfigurationValidator : AbstractValidator<FeaturesConfiguration>, IDocumentValidator<FeaturesConfiguration>
    {
        public FeaturesConfigurationValidator()
        {
            // The link is checked whenever it or the label has text, so a label without a link
            // still fails the link rule.
            RuleFor(p => p.HelpSidebarSupportLink)
                .MustBeAValidContactUriScheme<FeaturesConfiguration>()
                .When(p => !string.IsNullOrEmpty(p.HelpSidebarSupportLink) || !string.IsNullOrWhiteSpace(p.HelpSidebarSupportLinkLabel));

            // A label of one character fails and 2 to 38 characters pass; an empty label skips the
            // whole chain.
            RuleFor(p => p.HelpSidebarSupportLinkLabel)
                .Length(2, 38)
                .WithMessage("{PropertyName} must be {MinLength} to {MaxLength} characters. You entered {TotalLength} characters.")
                .NotEmpty()
                .When(p => !string.IsNullOrEmpty(p.HelpSidebarSupportLinkLabel));
        }
    }
}
