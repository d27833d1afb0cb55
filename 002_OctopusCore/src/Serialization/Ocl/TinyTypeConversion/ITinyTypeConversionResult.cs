/*
 * A marker interface whose static factories build either a success carrying the new string or a
 * failure.
 */
namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

public interface ITinyTypeConversionResult
{
    public static ITinyTypeConversionResult Success(string newValue) => new SuccessfulTinyTypeConversionResult(newValue);
    public static ITinyTypeConversionResult Failed() => new FailedTinyTypeConversionResult();
}
