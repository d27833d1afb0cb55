/*
 * Translates the orchestration-layer DeltaCompressionOptions enum into the package-acquisition
 * message contract enum, member by member.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeltaCompressionOptionsToDeltaCompressionOptions
{
    public static DeltaCompressionOptions Map(Orchestration.Targets.Common.DeltaCompressionOptions deltaCompressionOptions)
    {
        // Members are matched by name, not cast by number. Any value other than Enabled or
        // Disabled, such as an out-of-range cast, throws NotSupportedException.
        return deltaCompressionOptions switch
        {
            Orchestration.Targets.Common.DeltaCompressionOptions.Enabled => DeltaCompressionOptions.Enabled,
            Orchestration.Targets.Common.DeltaCompressionOptions.Disabled => DeltaCompressionOptions.Disabled,
            _ => throw new NotSupportedException($"Unsupported DeltaCompressionOptions value: {deltaCompressionOptions}")
        };
    }
}
