/*
 * Rejects a lifecycle whose phases are all optional by returning false with a message that names
 * it and links to instructions. Any other lifecycle, including an empty one, passes with an empty
 * message.
 */
using System.Linq;
using Octopus.Core.Model.Lifecycles;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Links;

namespace CalvaDor.Communications.Lifecycles;

public class NotAllPhasesAreOptionalValidator
{
    public static bool Validate(Lifecycle lifecycle, out string message)
    {
        // Allow empty lifecycles
        if (lifecycle.Phases.Any())
        {
            // The Any check above is needed because All is true on an empty list, so without it an
            // empty lifecycle would be rejected.
            if (lifecycle.Phases.All(lp => lp.IsOptionalPhase))
            {
                message =
                    "Lifecycle '" + lifecycle.Name +
                    "' must have at least one phase that is not optional. If you want to disable all progression rules then please follow these instructions: " +
                    OctoLink.Create("LifecyclesNoProgression");
                return false;
            }
        }

        message = string.Empty;
        return true;
    }
}
