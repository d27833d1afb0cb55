/*
 * Records how many bytes of a message went beyond the part handled in memory, for compressed
 * writes and decompressed reads. The values go into two aggregators built with the given
 * clearOnObservation flag. Each Record method subtracts the in-memory amount from the total and
 * records only a positive remainder.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics
{
    public class MessageSerializationMetricProducer : IMetricProducer
    {
        private readonly MeasurementAggregator compressedBytesWrittenSynchronouslyAggregator;
        private readonly MeasurementAggregator decompressedBytesReadSynchronouslyAggregator;

        /// <summary>
        /// clearOnObservation is forwarded unchanged to both aggregators.
        /// </summary>
        public MessageSerializationMetricProducer(Meter meter, bool clearOnObservation = true)
        {
            compressedBytesWrittenSynchronouslyAggregator = new MeasurementAggregator(
                meter,
                "octopus_tentacle_halibut_message_sync_compressed_bytes_written",
                description: "The number of compressed bytes written for a Halibut message that could not be written asynchronously (the remainder above async).",
                clearOnObservation: clearOnObservation);

            decompressedBytesReadSynchronouslyAggregator = new MeasurementAggregator(
                meter,
                "octopus_tentacle_halibut_message_sync_decompressed_bytes_read",
                description: "The number of decompressed bytes read for a Halibut message that could not be read asynchronously (the remainder above async).",
                clearOnObservation: clearOnObservation);
        }

        public void RecordCompressedBytesWrittenSynchronously(long compressedBytesWritten, long compressedBytesWrittenIntoMemory)
        {
            // Records nothing when the total fits in memory. 10,000 written with 8,192 into memory
            // records 1,808, while 8,000 with 8,192 records nothing, so zero and negative
            // remainders never appear.
            if (compressedBytesWritten > compressedBytesWrittenIntoMemory)
            {
                var compressedBytesWrittenSynchronously = compressedBytesWritten - compressedBytesWrittenIntoMemory;
                compressedBytesWrittenSynchronouslyAggregator.Record(compressedBytesWrittenSynchronously);
            }
        }

        public void RecordDecompressedBytesReadSynchronously(long decompressedBytesRead, long decompressedBytesReadIntoMemory)
        {
            // Reads follow the same rule. 5,000 read with 5,000 into memory records nothing,
            // because the comparison is strict.
            if (decompressedBytesRead > decompressedBytesReadIntoMemory)
            {
                var decompressedBytesReadSynchronously = decompressedBytesRead - decompressedBytesReadIntoMemory;
                decompressedBytesReadSynchronouslyAggregator.Record(decompressedBytesReadSynchronously);
            }
        }

        /// <summary>
        /// Completes at once, because both aggregators are fed only by the Record methods.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
