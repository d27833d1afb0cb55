using NJsonSchema;

namespace Octopus.Core.Serialization.Json
{
    /// <summary>
    /// Use this type to get a JSON schema for a particular type
    /// </summary>
    public interface IJsonSchemaFactory
    {
        /// <summary>
        /// Creates a JSON schema for the provided type, will shim certain types as specific values (e.g. ValueOf, TinyType)
        /// </summary>
        Task<JsonSchema> FromJson(string data, CancellationToken cancellationToken = default);
    }
}
