/*
 * Base for one check on a trigger command; as in the subclasses shown, Validate completes to
 * accept a command and throws to reject it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public abstract class TriggerCommandValidator
    {
        public abstract Task Validate(IProjectTriggerCommand command, CancellationToken ct);
    }
}
