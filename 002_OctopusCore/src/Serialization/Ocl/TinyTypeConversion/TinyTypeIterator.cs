using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.TinyTypes;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    /// <summary>
    /// Walks an object graph by reflection and yields a reference for every place holding a
    /// convertible identifier; paths use JSON names, e.g. Project.Steps[0].Name.
    /// </summary>
    public static class TinyTypeIterator
    {
        /// <summary>
        /// Systematically browse all the properties of the object.
        /// If the sub-object is a TinyType, the current path and
        /// the TinyType value are returned. Otherwise, iterate the
        /// sub-object.
        /// </summary>
        public static IEnumerable<ITinyTypeReference> EnumerateTinyTypes(TinyType<string> entityId, object obj)
        {
            var name = GetName(obj.GetType());
            return EnumerateTinyTypes(entityId, name, obj);
        }

        static IEnumerable<ITinyTypeReference> EnumerateTinyTypes(TinyType<string> entityId, string parentPath, object obj)
        {
            // Collections are detected by interface name only, so any type implementing
            // ICollection or IReadOnlyCollection is iterated as items instead of by its
            // properties.
            if (IsCollectionType(obj.GetType()))
            {
                var collectionIndex = 0;
                foreach (var collectionItem in (IEnumerable)obj)
                {
                    var indexedParentPath = $"{(string.IsNullOrEmpty(parentPath) ? string.Empty : parentPath)}[{collectionIndex}]";
                    foreach (var tinyTypeReference in EnumerateTinyTypes(entityId, indexedParentPath, collectionItem))
                    {
                        yield return tinyTypeReference;
                    }

                    collectionIndex++;
                }

                yield break;
            }


            // We need to special case VariableDeclaration as its values can be variables, and thus shouldn't be converted.
            // Only "special" values are TinyTypes. VariableDeclaration isn't handled by the sort-of-generic code below.
            if (obj is VariableDeclaration declaration)
            {
                // These special cases add a reference but do not return, so the object's
                // properties (such as a variable's Scope) are still walked below.
                yield return new VariableDeclarationReference(parentPath, declaration, IsFromPlatformHub(entityId));
            }

            // TemplateParameterValues are stored as raw strings, but we need to still convert any IDs stored in them.
            // Only "special" values are TinyTypes. TemplateParameterValue isn't a TinyType, but its value can be.
            if (obj is TemplateParameterValue parameter)
            {
                yield return new ProcessTemplateParameterValueReference(parentPath, parameter);
            }


            if (obj is DeploymentAction deploymentAction)
            {
                yield return new DeploymentActionPackageFeedReference(deploymentAction, parentPath);
            }
            
            var properties = obj
                .GetType()
                .GetProperties()
                .Where(p => p.CanRead);

            foreach (var property in properties)
            {
                // Value types and strings are never walked; identifiers here are reference types.
                if (property.PropertyType.IsValueType || property.PropertyType == typeof(string))
                    continue;

                // Indexers cannot be read without arguments, so they are skipped.
                if (property.GetIndexParameters().Length > 0)
                    continue;

                var name = GetName(property);
                var path = parentPath + "." + name;
                var value = property.GetValue(obj);

                if (value == null)
                    continue;

                var valueType = value.GetType();

                if (!CanConvert(valueType, value))
                    continue;

                // The specification is handled entirely by its reference and is not walked
                // or matched again.
                if (value is ScopeSpecification specification)
                {
                    yield return new ScopeSpecificationReference(entityId, path, property, specification, obj);
                    continue;
                }

                if (IsWritableTinyType(property))
                {
                    // Feed references from platform hub or project template sources stay as
                    // written and are not converted.
                    if (!IsPropertyFromPlatformHubWithFeedIdOrName(entityId, property))
                    {
                        yield return new TinyTypePropertyReference(path, property, obj);
                    }
                }
                else if (IsTinyTypeReferenceCollection(valueType))
                {
                    yield return new TinyTypeCollectionReference(path, property, obj);
                }
                else if (value is PropertiesDictionary dictionary)
                {
                    yield return new TinyTypeDictionaryReference(path, dictionary);
                }
                else
                {
                    // Anything not recognised is recursed into, so deep graphs cost one reflection
                    // pass per nested object.
                    foreach (var tinyTypeReference in EnumerateTinyTypes(entityId, path, value))
                    {
                        yield return tinyTypeReference;
                    }
                }
            }
        }

        static bool IsWritableTinyType(PropertyInfo property)
        {
            return property.PropertyType.IsTinyType() && property.CanWrite;
        }

        static bool IsPropertyFromPlatformHubWithFeedIdOrName(TinyType<string> entityId, PropertyInfo property)
        {
            return (entityId is PlatformHubConnectionId || entityId is ProjectTemplateSlug) &&
                   property.PropertyType == typeof(FeedIdOrName);
        }

        static bool IsFromPlatformHub(TinyType<string> entityId)
        {
            return entityId is PlatformHubConnectionId || entityId is ProjectTemplateSlug;
        }

        static bool IsCollectionType(Type valueType)
        {
            return valueType.GetInterface(typeof(ICollection<>).Name) != null ||
                   valueType.GetInterface(typeof(IReadOnlyCollection<>).Name) != null;
        }

        /// <summary>
        /// Returns false for values that must not be walked or converted at all: typed ids, project
        /// paths, persistence ids and raw JSON.
        /// </summary>
        static bool CanConvert(Type valueType, object value)
        {
            if (typeof(IIdTinyType).IsAssignableFrom(valueType))
            {
                // Anything with a Type and Id already, commonly used in directives. No need to convert further.
                return false;
            }

            // This included ProjectPath, and since that is a comma seperated list of ids it would not get converted.
            // ProjectPath is used for project flexible resource pathways - since the path also contains the ID of the project too
            if (typeof(ProjectPath).IsAssignableFrom(valueType))
            {
                return false;
            }

            if (typeof(IPersistenceTypedId).IsAssignableFrom(valueType))
            {
                // These classes contain TinyTypes in the valid format.
                // e.g. PersistenceKeyValue contains `Id` and have a `Type` directive
                // we could dig into these, but not use the generic iteration
                return false;
            }

            if (typeof(IPersistenceTypedId).IsAssignableFrom(valueType))
            {
                // These classes contain TinyTypes in the valid format.
                // e.g. PersistenceKeyValue contains `Id` and have a `Type` directive
                // we could dig into these, but not use the generic iteration
                return false;
            }

            if (value is JObject)
            {
                // `JObject` holds JSON structures, which don't map to TinyTypes
                return false;
            }

            return true;
        }

        static bool IsTinyTypeReferenceCollection(Type type)
        {
            // Check to see if the value is a generic ReferenceCollection with parameter T that is a TinyType itself
            return type.IsGenericType &&
                   type.IsClosedTypeOf(typeof(ReferenceCollection<>)) &&
                   type.GetGenericArguments().First().IsTinyType();
        }

        /// <summary>
        /// Prefers the JSON property name so reported paths match serialized form; an empty name
        /// falls back to the member name.
        /// </summary>
        static string GetName(MemberInfo property)
        {
            var jsonProperty = property.GetCustomAttribute<JsonPropertyAttribute>();
            if (jsonProperty == null || string.IsNullOrEmpty(jsonProperty.PropertyName))
                return property.Name;

            return jsonProperty.PropertyName;
        }
    }
}
