/*
 * Converts an optional PriorityModeValue into the PriorityMode enum. A null value gives Normal,
 * and the text is matched case-insensitively.
 */
using Octopus.Core.Model.Projects.DebugMode;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Model.Projects.DebugMode;

public static class PriorityModeExtensionMethods
{
    public static PriorityMode GetPriorityMode(this PriorityModeValue priorityMode)
    {
        if (priorityMode == null)
            return PriorityMode.Normal;

        // Unparseable text leaves result at the enum's zero value, which is returned as is.
        Enum.TryParse<PriorityMode>(priorityMode.Value, true, out var result);
        return result;
    }
}
