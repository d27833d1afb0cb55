// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// Files sent to or from agents: here the content is kept in-process, read through Receiver().
using System.Text;

namespace Halibut
{
    /// <summary>Reads a stream's content once it has arrived.</summary>
    public interface IDataStreamReceiver
    {
        void Read(Action<Stream> reader);
        Task ReadAsync(Func<Stream, CancellationToken, Task> reader, CancellationToken cancellationToken);
        void SaveTo(string filePath);
        Task SaveToAsync(string filePath, CancellationToken cancellationToken);
    }

    /// <summary>A file's content sent with a call, written by a writer when it is read.</summary>
    public class DataStream : IEquatable<DataStream>
    {
        readonly Func<Stream, CancellationToken, Task> writer;

        public DataStream(long length, Func<Stream, CancellationToken, Task> writer)
        {
            Id = Guid.NewGuid();
            Length = length;
            this.writer = writer;
        }

        /// <summary>A writer that writes synchronously.</summary>
        public DataStream(long length, Action<Stream> writer) : this(length, (stream, _) =>
        {
            writer(stream);
            return Task.CompletedTask;
        })
        {
        }

        public Guid Id { get; }
        public long Length { get; }

        public static DataStream FromBytes(byte[] data) => FromBytes(data, _ => { });

        public static DataStream FromBytes(byte[] data, Action<int> progress)
            => new(data.Length, async (stream, ct) =>
            {
                await stream.WriteAsync(data, ct);
                progress(100);
            });

        public static DataStream FromString(string text) => FromString(text, new UTF8Encoding(false));

        public static DataStream FromString(string text, Encoding encoding) => FromBytes(encoding.GetBytes(text));

        public static DataStream FromStream(Stream source) => FromStream(source, _ => { });

        /// <summary>Copies the source when read, reporting the percentage copied.</summary>
        public static DataStream FromStream(Stream source, Action<int> progress)
            => new(source.CanSeek ? source.Length : -1, async (destination, ct) =>
            {
                var buffer = new byte[81920];
                long total = 0;
                var lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                    total += read;
                    var percent = source.CanSeek && source.Length > 0 ? (int)(total * 100 / source.Length) : 0;
                    if (percent != lastPercent) progress(lastPercent = percent);
                }
            });

        public byte[] ToBytes()
        {
            using var memory = new MemoryStream();
            writer(memory, CancellationToken.None).GetAwaiter().GetResult();
            return memory.ToArray();
        }

        public IDataStreamReceiver Receiver() => new InProcessReceiver(this);

        public bool Equals(DataStream other) => other is not null && Id == other.Id;
        public override bool Equals(object obj) => Equals(obj as DataStream);
        public override int GetHashCode() => Id.GetHashCode();

        class InProcessReceiver : IDataStreamReceiver
        {
            readonly DataStream stream;

            public InProcessReceiver(DataStream stream) => this.stream = stream;

            /// <summary>
            /// Each read here runs the writer again into memory, unlike Halibut, where the receiver
            /// reads content that has already come over the connection. So a FromStream source is
            /// copied from wherever its position stands on each call.
            /// </summary>
            public void Read(Action<Stream> reader)
            {
                using var memory = new MemoryStream(stream.ToBytes(), false);
                reader(memory);
            }

            public async Task ReadAsync(Func<Stream, CancellationToken, Task> reader, CancellationToken cancellationToken)
            {
                using var memory = new MemoryStream();
                await stream.writer(memory, cancellationToken);
                memory.Position = 0;
                await reader(memory, cancellationToken);
            }

            /// <summary>
            /// Saving also runs the writer again, straight into the file, which is created or
            /// overwritten; Halibut saves content it has already received.
            /// </summary>
            public void SaveTo(string filePath)
            {
                using var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                stream.writer(file, CancellationToken.None).GetAwaiter().GetResult();
            }

            public async Task SaveToAsync(string filePath, CancellationToken cancellationToken)
            {
                await using var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                await stream.writer(file, cancellationToken);
            }
        }
    }
}
