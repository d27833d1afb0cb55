/*
 * Converts tiny-type values in an object for an entity by the given strategy and returns the
 * mapping failures as a list.
 */
using Octopus.TinyTypes;
using Octopus.Core.Extensions;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public interface ITinyTypeConverter
    {
        Task<IReadOnlyList<MappingFailure>> TryConvert(TinyType<string> entityId, object obj, TinyTypeConversionStrategy conversionStrategyType, CancellationToken cancellationToken);
    }
}
