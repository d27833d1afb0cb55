using Nito.AsyncEx;
using NJsonSchema;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Serialization.Json;

public class JsonSchemaFactory : IJsonSchemaFactory
{
    /// <summary>
    /// A single static lock is shared by every factory instance, so only one schema is parsed at a
    /// time across the process.
    /// </summary>
    static readonly AsyncLock NJsonSchemaLock = new();

    public async Task<JsonSchema> FromJson(string data, CancellationToken cancellationToken = default)
    {
        // The Newtonsoft JsonSchema and Reference namespace classes are not thread safe.
        // This locking mechanism allows us to serialise the threads.
        // Reference: https://github.com/RicoSuter/NJsonSchema/issues/757
        // Reference: https://github.com/RicoSuter/NJsonSchema/issues/1207
        using (await NJsonSchemaLock.LockAsync(cancellationToken))
            return await JsonSchema.FromJsonAsync(data, cancellationToken);
    }
}
