/*
 * Validates a LibraryVariableSet: the name goes through the shared name check with 200 as its
 * argument, and variable template names must not repeat.
 */
using FluentValidation;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Validation
{
    public class LibraryVariableSetValidator : AbstractValidator<LibraryVariableSet>, IDocumentValidator<LibraryVariableSet>
    {
        public LibraryVariableSetValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            // The first message is worded for one clashing name and the second for several, with
            // {0} taking the names.
            RuleFor(p => p.Templates)
                .MustHaveUniqueNames(
                    "Variable template {0} is already in use by another variable template. Variable template names must be unique.",
                    "Variable templates {0} are already in use by other Variable templates. Variable template must be unique.");
        }
    }
}
