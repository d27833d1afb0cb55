/*
 * Option passed into package pushes that turns delta compression on or off.
 */
namespace CalvaDor.Orchestration.Targets.Common;

public enum DeltaCompressionOptions
{
    Enabled,
    Disabled
}
