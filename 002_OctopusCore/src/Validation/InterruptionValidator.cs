/*
 * Registers an Interruption validator with no rules, so any Interruption document passes
 * validation.
 */
using FluentValidation;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Validation
{
    public class InterruptionValidator : AbstractValidator<Interruption>, IDocumentValidator<Interruption>
    {
        public InterruptionValidator()
        {
        }
    }
}
