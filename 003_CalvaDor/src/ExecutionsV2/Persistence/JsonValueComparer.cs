/*
 * Gives EF Core change tracking its equality, hashing and snapshot logic for values persisted as
 * JSON. Each operation first tries cheaper type-specific paths: IEquatable values, string arrays,
 * generic collections of equatable or deep-cloneable elements, and string lists. It then falls
 * back to comparing or round-tripping the JSON text produced with the given serializer settings.
 * Every call runs inside an activity from the ExecutionsV2 source, and AreEqual and Snapshot tag
 * that activity with the outcome or with whether a cheap copy was possible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Data.Model.Cloning;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.ExecutionsV2.Persistence
{
    public class JsonValueComparer<T> : ValueComparer<T>
    {
        /// <summary>
        /// EF uses the first delegate to compare a tracked snapshot with the current value, the
        /// second for hashing, and the third to take the snapshot that later comparisons run
        /// against.
        /// </summary>
        public JsonValueComparer(JsonSerializerSettings jsonSerializerSettings) : base(
            (v1, v2) => JsonValueComparer<T>.AreEqual(v1, v2, jsonSerializerSettings),
            v => JsonValueComparer<T>.GetHashCode(v, jsonSerializerSettings),
            v => JsonValueComparer<T>.Snapshot(v, jsonSerializerSettings))
        {
        }

        static bool AreEqual(T v1, T v2, JsonSerializerSettings jsonSerializerSettings)
        {
            using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity($"AreEqual<{typeof(T).FriendlyName()}>").TraceIfDurationExceeds(TimeSpan.FromMilliseconds(10));
            // Two nulls count as equal and exactly one null as a change, which also keeps null
            // away from the casts and serialization below.
            if (v1 == null && v2 == null)
                return true;

            if (v1 == null || v2 == null)
                return false;

            // Try the equatable option first in case our input was a value type. No point in going JSON first
            if (v1 is IEquatable<T> && v2 is IEquatable<T>)
            {
                var areEqual = v1.Equals(v2);
                activity?.AddTag("octopus.executions.persistence.are_equal", areEqual);
                return areEqual;
            }

            if (v1 is string[] v1Array && v2 is string[] v2Array)
            {
                // Comparing string arrays isn't useful because someone could have concurrent changes
                // to different items in the array
                // - e.g. ExecutionBody.HistoricalGuidedFailureStepIds
                // Therefore, treat an array of strings like a List of equals T
                var areEqual = v1Array.SequenceEqual(v2Array);
                activity?.AddTag("octopus.executions.persistence.are_equal", areEqual);
                return areEqual;
            }

            // Handles generic collections with one type argument by checking the element type. For
            // example, a List<Guid> compares element by element with Equals, while a list of
            // elements that are not IEquatable of themselves drops through to JSON.
            var t = typeof(T);
            if (t.IsGenericType &&
                t.IsAssignableTo(typeof(IEnumerable)) &&
                t.GetGenericArguments().Length == 1)
            {
                var genericArgument = t.GetGenericArguments()[0];

                if (typeof(IEquatable<>).MakeGenericType(genericArgument).IsAssignableFrom(genericArgument))
                {
                    var enumerable1 = (IEnumerable)v1;
                    var enumerable2 = (IEnumerable)v2;

                    var areEqual = enumerable1.Cast<object>().SequenceEqual(enumerable2.Cast<object>());
                    activity?.AddTag("octopus.executions.persistence.are_equal", areEqual);
                    return areEqual;
                }
            }

            // Default back to the json comparison
            var json1 = JsonConvert.SerializeObject(v1, jsonSerializerSettings);
            var json2 = JsonConvert.SerializeObject(v2, jsonSerializerSettings);
            var res = json1 == json2;
            activity?.AddTag("octopus.executions.persistence.are_equal", res);
            return res;
        }

        static T Snapshot(T value, JsonSerializerSettings jsonSerializerSettings)
        {
            using var snapshotActivity = ExecutionsActivitySources.ExecutionsV2.StartActivity($"Snapshot<{typeof(T).FriendlyName()}>").TraceIfDurationExceeds(TimeSpan.FromMilliseconds(10));
            // A null value is returned as its own snapshot.
            if (value == null)
                return value;

            if (value is IDeepCloneable<T> deepCloneable)
            {
                snapshotActivity?.AddTag("octopus.executions.persistence.cloneable", true);
                return deepCloneable.DeepClone();
            }

            // Strings are immutable, so a shallow copy of the array is enough to keep the snapshot
            // independent of later edits.
            if (value is string[] array)
            {
                var clonedArray = (string[])array.Clone();
                snapshotActivity?.AddTag("octopus.executions.persistence.cloneable", true);
                return (T)(object)clonedArray;
            }

            var t = typeof(T);
            if (t.IsGenericType)
            {
                // For both List<> and IReadOnlyCollection<> the copy is built as a List<T>, which
                // can be cast back to either declared type.
                if (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(IReadOnlyCollection<>))
                {
                    var genericArgument = t.GetGenericArguments()[0];
                    var typeToInterface = typeof(IDeepCloneable<>).MakeGenericType(genericArgument);
                    if (typeToInterface.IsAssignableFrom(genericArgument))
                    {
                        var enumerable = (IEnumerable)value;
                        // The element type is only known at run time, so the list is created and
                        // DeepClone is called on each element through reflection.
                        var newList = (IList?)Activator.CreateInstance(typeof(List<>).MakeGenericType(genericArgument))!;

                        var methodInfo = typeToInterface.GetMethod(nameof(IDeepCloneable<object>.DeepClone))!;

                        foreach (var item in enumerable)
                        {
                            var cloned = methodInfo.Invoke(item, null)!;
                            newList.Add(cloned);
                        }

                        snapshotActivity?.AddTag("octopus.executions.persistence.cloneable", true);
                        return (T)newList;
                    }

                    // Strings are immutable, so copying the element references into a new list
                    // gives an independent snapshot.
                    if (genericArgument == typeof(string))
                    {
                        var stringList = new List<string>((List<string>)(object)value);
                        snapshotActivity?.AddTag("octopus.executions.persistence.cloneable", true);
                        return (T)(object)stringList;
                    }
                }
            }

            snapshotActivity?.AddTag("octopus.executions.persistence.cloneable", false);
            // Anything else is copied by serializing and deserializing with the same settings,
            // which costs a full JSON round trip per snapshot.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, jsonSerializerSettings), jsonSerializerSettings)!;
        }
        
        /// <summary>
        /// Uses the value's own hash when it implements IEquatable of T and otherwise hashes its
        /// JSON text; a null value serializes to the text null and is hashed as that.
        /// </summary>
        static int GetHashCode(T value, JsonSerializerSettings jsonSerializerSettings)
        {
            using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity($"GetHashCode<{typeof(T).FriendlyName()}>");
            return value is IEquatable<T> equatable
                ? equatable.GetHashCode()
                : JsonConvert.SerializeObject(value, jsonSerializerSettings).GetHashCode();
        }
    }
}
