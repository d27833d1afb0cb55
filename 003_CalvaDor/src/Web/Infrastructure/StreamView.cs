/*
 * Exposes a fixed slice of another stream as a read-only stream. Positions are kept relative to
 * the slice and mapped onto the inner stream by adding the offset, and reads are capped at the
 * slice's end. The constructor moves the inner stream to the slice start, so reading can begin
 * without a Seek.
 */
using System;
using System.IO;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// A read-only window of <c>length</c> bytes starting at <c>offset</c> in another stream, for
    /// example one stored entry inside a zip file. The view owns the inner stream and disposes it.
    /// </summary>
    public class StreamView : Stream
    {
        readonly Stream inner;
        readonly long offset;
        readonly long length;
        /// <summary>
        /// Position relative to the view. A Seek can move it past length, after which reads return
        /// 0.
        /// </summary>
        long position;

        public StreamView(Stream inner, long offset, long length)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            this.inner = inner;
            this.offset = offset;
            this.length = length;
            inner.Seek(offset, SeekOrigin.Begin);
        }

        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => length;

        public override long Position
        {
            get => position;
            set => Seek(value, SeekOrigin.Begin);
        }

        /// <summary>
        /// Reads from wherever the inner stream currently stands, so nothing else may move the
        /// inner stream between calls. Example: with length 100 and position 90, a count of 50
        /// reads at most 10 bytes.
        /// </summary>
        public override int Read(byte[] buffer, int bufferOffset, int count)
        {
            var remaining = length - position;
            if (remaining <= 0)
                return 0;

            if (count > remaining)
                count = (int)remaining;

            var read = inner.Read(buffer, bufferOffset, count);
            // Advances by the bytes actually read, which may be fewer than were asked for.
            position += read;
            return read;
        }

        public override long Seek(long seekOffset, SeekOrigin origin)
        {
            // Example: for a view of length 100, Seek(-10, End) gives target 90, and the inner
            // stream moves to offset + 90.
            var target = origin switch
            {
                SeekOrigin.Begin => seekOffset,
                SeekOrigin.Current => position + seekOffset,
                SeekOrigin.End => length + seekOffset,
                _ => throw new ArgumentOutOfRangeException(nameof(origin))
            };
            // Targets past the end are allowed; only negative targets fail.
            if (target < 0)
                throw new IOException("Cannot seek before the start of the view.");

            inner.Seek(offset + target, SeekOrigin.Begin);
            position = target;
            return position;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException("The view is read-only.");
        public override void Write(byte[] buffer, int bufferOffset, int count) => throw new NotSupportedException("The view is read-only.");

        protected override void Dispose(bool disposing)
        {
            // The view owns the inner stream, so disposing the view also closes the underlying
            // source.
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
