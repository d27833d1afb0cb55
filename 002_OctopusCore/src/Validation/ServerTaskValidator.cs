/*
 * Validates a server task by applying the shared name check to its Name and nothing else.
 */
using FluentValidation;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Validation
{
    public class ServerTaskValidator : AbstractValidator<ServerTask>, IDocumentValidator<ServerTask>
    {
        public ServerTaskValidator()
        {
            RuleFor(u => u.Name).MustBeAValidName();
        }
    }
}
