/*
 * Asynchronously picks the TinyTypeConversionFunc for an entity, given the requested conversion
 * strategy and the identifiers to convert with.
 */
using Octopus.Core.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public interface ITinyTypeConversionStrategyProvider
    {
        Task<TinyTypeConversionFunc> SelectConversionStrategy(TinyType<string> entityId, TinyTypeConversionStrategy conversionStrategy, TinyTypeConversionIdentifiers identifiers, CancellationToken cancellationToken);
    }
}
