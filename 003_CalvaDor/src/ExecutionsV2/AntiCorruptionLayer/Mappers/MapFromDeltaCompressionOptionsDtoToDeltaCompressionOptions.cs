/*
 * Translates the message-contract DeltaCompressionOptions enum into the domain enum of the same
 * name, one named member at a time.
 */
using CalvaDor.Orchestration.Targets.Common;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromDeltaCompressionOptionsDtoToDeltaCompressionOptions
{
    public static DeltaCompressionOptions Map(MessageContracts.ServiceBus.PackageAcquisition.DeltaCompressionOptions deltaCompressionOptions)
    {
        // Matching is by member, not by numeric value. Any value outside the two named members,
        // such as an integer cast like (DeltaCompressionOptions)5, throws NotSupportedException
        // with that value in the message.
        return deltaCompressionOptions switch
        {
            MessageContracts.ServiceBus.PackageAcquisition.DeltaCompressionOptions.Enabled => DeltaCompressionOptions.Enabled,
            MessageContracts.ServiceBus.PackageAcquisition.DeltaCompressionOptions.Disabled => DeltaCompressionOptions.Disabled,
            _ => throw new NotSupportedException($"Unsupported DeltaCompressionOptions value: {deltaCompressionOptions}")
        };
    }
}
