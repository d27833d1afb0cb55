/*
 * Memoizes reflection lookups that contract binding repeats on every request, using four
 * thread-safe caches. Two caches are keyed by action descriptor plus model name and hold the
 * property names listed by attributes on the matching action parameter: one for properties that
 * take comma-delimited values, one for properties that keep literal plus signs. The other two are
 * keyed by model type and hold its SpaceId property and its collection interface. Null results are
 * stored too, so misses are not recomputed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using NodaTime;
using NServiceBus.MessageInterfaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Octopus.Shared;

namespace CalvaDor.Web.Infrastructure.Binders
{
    public class ApiContractModelBinderReflectionCache : IApiContractModelBinderReflectionCache
    {
        /// <summary>
        /// Equality combines the descriptor's own equality with the model name; PrintMembers only
        /// shapes the record's ToString output as "CacheKey { &lt;action display name&gt;,
        /// &lt;model name&gt; }".
        /// </summary>
        readonly record struct CacheKey(ControllerActionDescriptor Descriptor, string ModelName)
        {
            bool PrintMembers(StringBuilder builder)
            {
                builder.Append($"{Descriptor.DisplayName}, {ModelName}");
                return true;
            }
        }

        readonly ConcurrentDictionary<CacheKey, ImmutableArray<string>> propertiesToBindFromCsv = new();
        readonly ConcurrentDictionary<CacheKey, ImmutableArray<string>> propertiesToPreservePlusSigns = new();
        readonly ConcurrentDictionary<Type, PropertyInfo?> spaceIdLookup = new();
        readonly ConcurrentDictionary<Type, Type?> collectionTypeLookup = new();

        public ImmutableArray<string> GetPropertiesToBindFromCsv(ModelBindingContext bindingContext)
        {
            if (bindingContext.ActionContext is ControllerContext cc)
            {
                var key = new CacheKey(cc.ActionDescriptor, bindingContext.OriginalModelName);
                // GetOrAdd may run Factory more than once under contention but stores one result,
                // and the factory only reads reflection data, so extra runs change nothing.
                // Non-controller actions get an empty array, and nothing is cached for them.
                return propertiesToBindFromCsv.GetOrAdd(key, Factory);
            }

            return [];
        }

        public ImmutableArray<string> GetPropertiesToPreservePlusSigns(ModelBindingContext bindingContext)
        {
            if (bindingContext.ActionContext is ControllerContext cc)
            {
                var key = new CacheKey(cc.ActionDescriptor, bindingContext.OriginalModelName);
                return propertiesToPreservePlusSigns.GetOrAdd(key, PreservePlusSignFactory);
            }

            return [];
        }

        public PropertyInfo? GetSpaceIdProperty(Type modelType)
        {
            return spaceIdLookup.GetOrAdd(modelType, type => type.GetProperty("SpaceId"));
        }

        public Type? GetCollectionType(Type modelType)
        {
            return collectionTypeLookup.GetOrAdd(modelType, type =>
            {
                // The type itself is included so that an interface-typed model is inspected too;
                // the Where drops it again when it is a class. ICollection<> is preferred, so
                // IReadOnlyList<string>, which lacks ICollection<>, resolves through the
                // IReadOnlyCollection<> fallback.
                var implementedInterfaces = new[] {type}
                    .Union(type.GetInterfaces())
                    .Where(x => x.IsInterface)
                    .ToArray();

                var collectionType = implementedInterfaces.FirstOrDefault(t => t.IsClosedTypeOf(typeof(ICollection<>)));
                collectionType ??= implementedInterfaces.FirstOrDefault(t => t.IsClosedTypeOf(typeof(IReadOnlyCollection<>)));
                return collectionType;
            });
        }

        static ImmutableArray<string> Factory(CacheKey key)
        {
            // Only parameters whose name equals the model name contribute. Names from several
            // attributes are concatenated in order with duplicates kept, and a parameter without
            // the attribute yields an empty array.
            return key.Descriptor.MethodInfo.GetParameters()
                .Where(p => p.Name == key.ModelName)
                .SelectMany(p => p.GetCustomAttributes().OfType<StringDelimitedByCommaSupportEnabledAttribute>())
                .SelectMany(attr => attr.PropertyNames)
                .ToImmutableArray();
        }
        
        static ImmutableArray<string> PreservePlusSignFactory(CacheKey key)
        {
            return key.Descriptor.MethodInfo.GetParameters()
                .Where(p => p.Name == key.ModelName)
                .SelectMany(p => p.GetCustomAttributes().OfType<PreservePlusSignInQueryStringParameterValuesAttribute>())
                .SelectMany(attr => attr.PropertyNames)
                .ToImmutableArray();
        }
    }
}
