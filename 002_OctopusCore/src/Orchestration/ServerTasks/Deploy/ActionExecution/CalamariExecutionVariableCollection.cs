/*
 * Serializes a list of key/value variables, each flagged as sensitive or not, to and from compact
 * JSON that uses the short property names "k", "v" and "s". Equality and hashing cover key, value
 * and flag together, so two variables match only when all three match.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public class CalamariExecutionVariableCollection : List<CalamariExecutionVariable>
    {
        /// <summary>
        /// Type names are neither written nor read, and date-like strings are left as strings
        /// rather than parsed into DateTime values, so every value survives a round trip unchanged
        /// as text.
        /// </summary>
        static readonly JsonSerializerSettings SerializerSettings = new()
        {
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None,
        };

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, SerializerSettings);
        }

        public static CalamariExecutionVariableCollection FromJson(string json)
        {
            // The JSON literal null deserializes to null, and that case becomes an exception, so
            // callers never receive a null collection.
            return JsonConvert.DeserializeObject<CalamariExecutionVariableCollection>(json, SerializerSettings)
                   ?? throw new InvalidOperationException("Failed to deserialize target variables from json.");
        }
    }

    [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
    public class CalamariExecutionVariable : IEquatable<CalamariExecutionVariable>
    {
        public CalamariExecutionVariable(string key, string? value, bool isSensitive)
        {
            Key = key;
            Value = value;
            IsSensitive = isSensitive;
        }

        [JsonProperty("k")]
        public string Key { get; private set; }

        /// <summary>
        /// Include makes "v" appear in the output even when Value is null.
        /// </summary>
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Include)]
        public string? Value { get; set; }

        [JsonProperty("s")]
        public bool IsSensitive { get; set; }

        /// <summary>
        /// Shows asterisks instead of the value for sensitive variables, so secrets stay hidden in
        /// debugger windows.
        /// </summary>
        string DebuggerDisplay => $"{Key}={(IsSensitive ? "********" : Value)} {(IsSensitive ? "(Sensitive)" : null)}";

        public bool Equals(CalamariExecutionVariable? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return Key == other.Key && Value == other.Value && IsSensitive == other.IsSensitive;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Because this is an exact type check, a subclass instance never equals a base
            // instance through this overload.
            if (obj.GetType() != GetType())
                return false;

            return Equals((CalamariExecutionVariable) obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Key, Value, IsSensitive);
        }
    }
}
