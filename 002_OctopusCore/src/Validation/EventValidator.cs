/*
 * Requires every event to carry a Message that is not empty.
 */
using FluentValidation;
using Octopus.Core.Model.Events;

namespace Octopus.Core.Validation
{
    public class EventValidator : AbstractValidator<Event>
    {
        public EventValidator()
        {
            RuleFor(p => p.Message).NotEmpty();
        }
    }
}
