/*
 * Declares copying for single items, for items turned into JSON objects and for read-only tables.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;

namespace Octopus.Core.RelationalStorage.Caching
{
    public interface ICloner
    {
        T Clone<T>(T unclonedItem);
        JObject CloneToJObject<T>(T unclonedItem);
        IReadOnlyList<T> CloneTable<T>(IReadOnlyList<T> unclonedTable);

        /// <summary>
        /// The JSON serializer settings are still exposed but are marked obsolete.
        /// </summary>
        [Obsolete("The intent is for the cloner to do the work. Exposing this exposes the implementation.")]
        JsonSerializerSettings Settings { get; }
    }
}
