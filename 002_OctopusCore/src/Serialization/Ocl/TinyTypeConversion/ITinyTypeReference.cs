/*
 * A reference runs a supplied conversion function and reports its failures. SpecialVariableType
 * marks plain or CSV strings.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

public interface ITinyTypeReference
{
    MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc);
}

public enum SpecialVariableType
{
    String,
    CsvString
}
