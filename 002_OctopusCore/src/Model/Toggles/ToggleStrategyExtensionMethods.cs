/*
 * Maps a ToggleStrategyValue's text to the ToggleStrategy enum; matching is exact and
 * case-sensitive, so any other text, such as "targeted", throws ArgumentOutOfRangeException.
 */
using System;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Model.Toggles;

public static class ToggleStrategyExtensionMethods
{
    public static ToggleStrategy ToToggleStrategy(this ToggleStrategyValue toggleStrategy)
    {
        return toggleStrategy.Value switch
        {
            "EntireEnvironment" => ToggleStrategy.EntireEnvironment,
            "Targeted" => ToggleStrategy.Targeted,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
