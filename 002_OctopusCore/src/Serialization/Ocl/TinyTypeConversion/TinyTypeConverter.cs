/*
 * Rewrites, in place, the TinyType values found inside an object and reports the ones that could
 * not be mapped. TryConvert walks the object once with TinyTypeIterator and then makes two passes
 * over the resulting references. The first pass feeds each reference to a collector so every
 * identifier is gathered. The strategy provider then picks a conversion function using that
 * collected set, and the second pass applies it and gathers failures. The Convert extension turns
 * any failure into a TinyTypeMappingException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class TinyTypeConverter : ITinyTypeConverter
    {
        private readonly ITinyTypeConversionStrategyProvider conversionStrategyProvider;
        private readonly Serilog.ILogger logger;

        public TinyTypeConverter(ITinyTypeConversionStrategyProvider conversionStrategyProvider,
            Serilog.ILogger logger)
        {
            this.conversionStrategyProvider = conversionStrategyProvider;
            this.logger = logger;
        }

        public async Task<IReadOnlyList<MappingFailure>> TryConvert(TinyType<string> entityId,
            object obj,
            TinyTypeConversionStrategy conversionStrategyType, CancellationToken cancellationToken)
        {
            using var op = logger.BeginTimedOperation(
                "Converting TinyTypes on {ObjectType} for {Id} with strategy {ConversionStrategy}",
                obj.GetType(),
                entityId,
                conversionStrategyType);

            // ToArray materialises the references because they are enumerated twice; re-running
            // the lazy iterator would walk the whole object again.
            var tinyTypeReferences = TinyTypeIterator.EnumerateTinyTypes(entityId, obj).ToArray();
            var identifiers = new TinyTypeConversionIdentifiers(conversionStrategyType);

            foreach (var tinyTypeReference in tinyTypeReferences)
                tinyTypeReference.Convert(identifiers.ConversionIdentifierCollector);

            logger.Debug(
                "{IdentifierCount} TinyType identifiers on {ObjectType} for {ProjectId} require conversion",
                identifiers.TotalIdentifiers, obj.GetType(), entityId);

            // The provider receives the collected identifiers, so this call must come after the
            // first pass.
            var conversionFunc = await conversionStrategyProvider.SelectConversionStrategy(entityId,
                conversionStrategyType, identifiers, cancellationToken);

            var failures = new List<MappingFailure>();
            foreach (var tinyTypeReference in tinyTypeReferences)
            {
                var errors = tinyTypeReference.Convert(conversionFunc);
                failures.AddRange(errors);
            }

            // Complete is reached only when no exception was thrown earlier in the method.
            op.Complete();
            return failures;
        }
    }

    public static class TinyTypeConverterExtensionMethods
    {
        public static async Task Convert(this ITinyTypeConverter converter, TinyType<string> entityId, object obj,
            TinyTypeConversionStrategy tinyTypeConversionStrategy, CancellationToken cancellationToken)
        {
            var errors = await converter.TryConvert(entityId, obj, tinyTypeConversionStrategy, cancellationToken);

            // A single failure is enough to throw, even though other values on obj may already
            // have been converted.
            if (errors.Any())
                throw new TinyTypeMappingException(obj, tinyTypeConversionStrategy, errors);
        }
    }
}
