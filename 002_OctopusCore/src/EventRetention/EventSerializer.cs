/*
 * Serializes event objects with Json.NET using converters for tiny types and event categories. A
 * single shared Instance holds one compact serializer. Clone deep-copies an object by writing it
 * to a pooled memory stream and reading it back, while SerializeToIndentedString builds a separate
 * indented serializer for readable output.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using Microsoft.IO;
using Newtonsoft.Json;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.EventRetention
{
    internal class EventSerializer
    {
        readonly JsonSerializer eventSerializer = CreateJsonSerializer();

        static readonly RecyclableMemoryStreamManager StreamManager = new RecyclableMemoryStreamManager();

        public static EventSerializer Instance { get; } = new EventSerializer();

        static JsonSerializer CreateJsonSerializer(Formatting formatting = Formatting.None)
        {
            var serializer = new JsonSerializer() { Formatting = formatting };
            serializer.Converters.Add(new TinyTypeJsonConverter());
            serializer.Converters.Add(new EventCategoryJsonConverter());
            return serializer;
        }

        public void Serialize(JsonTextWriter writer, object obj)
        {
            eventSerializer.Serialize(writer, obj);
        }

        public T Deserialize<T>(JsonReader reader)
        {
            return eventSerializer.Deserialize<T>(reader);
        }

        [return: NotNullIfNotNull("obj")]
        public T Clone<T>(T obj)
        {
            if (obj == null)
                return default;

            using var stream = StreamManager.GetStream();
            // The writer and reader are opened with leaveOpen true, so disposing them keeps the
            // pooled stream usable; disposing the writer here also flushes its buffered JSON
            // before the stream is rewound.
            using (var writer = new JsonTextWriter(new StreamWriter(stream, null, -1, true)))
            {
                Serialize(writer, obj);
            }

            stream.Seek(0, SeekOrigin.Begin);
            using (var reader = new JsonTextReader(new StreamReader(stream, null, true, -1, true)))
            {
                // The copy holds only what the serializer writes and reads back, so members it
                // does not write are not copied.
                return Deserialize<T>(reader);
            }
        }

        public string SerializeToIndentedString(object obj)
        {
            var sb = new StringBuilder();
            using (var writer = new JsonTextWriter(new System.IO.StringWriter(sb)))
            {
                var serializer = CreateJsonSerializer(Formatting.Indented);
                serializer.Serialize(writer, obj);
            }

            return sb.ToString();
        }
    }
}
