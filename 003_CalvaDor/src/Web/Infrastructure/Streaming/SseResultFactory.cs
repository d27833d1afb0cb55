using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Serialization.Json;

namespace CalvaDor.Web.Infrastructure.Streaming
{
    /// <summary>
    /// Turns a stream of events into a server-sent events response: each event is written under
    /// the given event name, its data being the event serialised as the API serialises its
    /// contracts.
    /// </summary>
    public class SseResultFactory
    {
        readonly ApiContractSerializer serializer;

        public SseResultFactory(ApiContractSerializer serializer)
        {
            this.serializer = serializer;
        }

        public IResult Create<T>(IAsyncEnumerable<T> events, string eventType)
            => TypedResults.ServerSentEvents(Serialize(events), eventType);

        async IAsyncEnumerable<string> Serialize<T>(IAsyncEnumerable<T> events, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var item in events.WithCancellation(cancellationToken))
            {
                using var writer = new StringWriter();
                serializer.Serialize(writer, item);
                yield return writer.ToString();
            }
        }
    }
}
