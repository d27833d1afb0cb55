/*
 * Checks a tag set: its name must pass the shared 200-character name rule and the
 * canonical-component character rule, and every tag in it is validated by TagValidator.
 */
using FluentValidation;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class TagSetValidator : AbstractValidator<TagSet>, IDocumentValidator<TagSet>
    {
        public TagSetValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Name).MustNotContainInvalidCanonicalComponentCharacters();
            RuleForEach(p => p.Tags).SetValidator(new TagValidator());
            // Tag names must be unique within this set; both messages carry a {0} placeholder for
            // the clashing name or names.
            RuleFor(p => p.Tags).MustHaveUniqueNames(
                "Tag name {0} is already in use by another tag in this tagset. Tag names must be unique.",
                "Tag names {0} are already in use by other tags in this tagset. Tag names must be unique.");
        }
    }
}
