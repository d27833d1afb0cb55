/*
 * Checks a single tag: its name follows the same rules as a tag set name, and its color must be a
 * hex color code.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class TagValidator : AbstractValidator<Tag>, IDocumentValidator<Tag>
    {
        public TagValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Name).MustNotContainInvalidCanonicalComponentCharacters();
            // The null test comes first because Regex.IsMatch throws on null. "#1a2B3c" and "#fff"
            // pass; "#ffff", "fff" and "#12345g" fail.
            RuleFor(p => p.Color).Must(p => p != null && Regex.IsMatch(p, "^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$")).WithMessage(p => "Invalid tag color '" + p.Color + "'. Tag color must be in the format of a valid hex-based color code.");
        }
    }
}
