/*
 * A data-free marker result signalling that a value could not be converted.
 */
namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

public class FailedTinyTypeConversionResult : ITinyTypeConversionResult
{
    public FailedTinyTypeConversionResult()
    {
    }
}
