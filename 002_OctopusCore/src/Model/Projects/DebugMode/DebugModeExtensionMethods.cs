/*
 * Converts an optional DebugModeValue into the DebugMode enum. A null value gives None, and the
 * text is matched to the enum names case-insensitively.
 */
using Octopus.Core.Model.Projects.DebugMode;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;

namespace Octopus.Core.Model.Projects.DebugMode;

public static class DebugModeExtensionMethods
{
    public static DebugMode GetDebugMode(this DebugModeValue debugModeValue)
    {
        if (debugModeValue == null)
            return DebugMode.None;

        // The return value of TryParse is ignored. Unmatched text leaves debugMode at the enum's
        // zero value, and that value is what is returned.
        Enum.TryParse<DebugMode>(debugModeValue.Value, true, out var debugMode);
        return debugMode;
    }
}
