/*
 * Converts a current string value for the given tiny type and returns a conversion result.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public delegate ITinyTypeConversionResult TinyTypeConversionFunc(Type tinyType, string current);
}
