/*
 * Feeds Halibut message serialization events into a metric producer. Each written message reports
 * its compressed byte counts and each read message reports its decompressed byte counts, passed
 * through unchanged with no state kept here.
 */
using Halibut.Transport.Observability;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public class MessageSerializerObserver : IMessageSerializerObserver
{
    private readonly MessageSerializationMetricProducer messageSerializationMetricProducer;

    public MessageSerializerObserver(MessageSerializationMetricProducer messageSerializationMetricProducer)
    {
        this.messageSerializationMetricProducer = messageSerializationMetricProducer;
    }

    public void MessageWritten(long compressedBytesWritten, long compressedBytesWrittenIntoMemory)
    {
        messageSerializationMetricProducer.RecordCompressedBytesWrittenSynchronously(compressedBytesWritten, compressedBytesWrittenIntoMemory);
    }

    /// <summary>
    /// Called once per message read, and the counts are forwarded as they arrive, so any totals or
    /// rates are built by the producer.
    /// </summary>
    public void MessageRead(long compressedBytesRead, long decompressedBytesRead, long decompressedBytesReadIntoMemory)
    {
        messageSerializationMetricProducer.RecordDecompressedBytesReadSynchronously(decompressedBytesRead, decompressedBytesReadIntoMemory);
    }
}
