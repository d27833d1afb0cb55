/*
 * Declares JSON reading and writing for reference collections in two forms: an untyped one that
 * works on object values, and a typed one that works on ReferenceCollection of T.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.RelationalStorage.Converters
{
    internal interface IReferenceCollectionConverter
    {
        /// <summary>
        /// The untyped Read may return null, and it accepts a null existing value.
        /// </summary>
        object? Read(JsonReader reader, object? existingValue, JsonSerializer serializer);
        void Write(JsonWriter writer, object? referenceCollection, JsonSerializer serializer);
    }
    
    internal interface IReferenceCollectionConverter<T>
    {
        ReferenceCollection<T> Read(JsonReader reader, ReferenceCollection<T>? existingValue, JsonSerializer serializer);
        void Write(JsonWriter writer, ReferenceCollection<T> referenceCollection, JsonSerializer serializer);
    }
}
