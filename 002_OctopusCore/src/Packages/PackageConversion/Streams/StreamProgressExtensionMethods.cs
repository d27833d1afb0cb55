using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;

namespace Octopus.Core.Packages.PackageConversion.Streams
{
    /// <summary>
    /// Copies and uploads package streams while reporting how far they have got, as a percentage
    /// of the source length (0 to 100); a report is made only when the percentage changes.
    /// </summary>
    public static class StreamProgressExtensionMethods
    {
        const int BufferSize = 81920;

        public static void CopyAndReportProgress(this Stream source, Stream destination, Action<int> progress)
        {
            var buffer = new byte[BufferSize];
            var tracker = new ProgressTracker(source);
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
                if (tracker.Advance(read, out var percent))
                    progress(percent);
            }
        }

        public static async Task CopyAndReportProgressAsync(this Stream source, Stream destination, Func<int, CancellationToken, Task> progress, CancellationToken cancellationToken)
        {
            var buffer = new byte[BufferSize];
            var tracker = new ProgressTracker(source);
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                if (tracker.Advance(read, out var percent))
                    await progress(percent, cancellationToken);
            }
        }

        /// <summary>
        /// Wraps the stream for sending; progress is reported as the receiver reads it.
        /// </summary>
        public static DataStream ToDataStreamWithProgressReporting(this Stream stream, Action<int> progress)
            => DataStream.FromStream(stream, progress);

        sealed class ProgressTracker(Stream source)
        {
            // A stream that cannot tell its length reports no progress.
            readonly long length = source.CanSeek ? source.Length - source.Position : -1;
            long copied;
            int lastPercent = -1;

            public bool Advance(int read, out int percent)
            {
                copied += read;
                percent = length > 0 ? (int)Math.Min(100, copied * 100 / length) : 0;
                if (length <= 0 || percent == lastPercent)
                    return false;
                lastPercent = percent;
                return true;
            }
        }
    }
}
