/*
 * Reflection helpers for types and methods: concreteness, open generics, static classes, extension
 * and async methods, interface mapping, type hierarchies, display names and assembly-free names.
 * Several build on one another: IsExtensionMethodOn calls IsExtensionMethod,
 * GetEventTypesForMessageBusHandler walks GetCompleteHierarchy, and IsNullable uses
 * IsConstructedFrom, which uses GetInheritanceChain. Every method reads the types it is given and
 * changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Extensions
{
    public static class TypeExtensionMethods
    {
        /// <summary>
        /// Concrete means not abstract and either non-generic or a closed generic, so
        /// List&lt;int&gt; passes while List&lt;&gt; and abstract types fail.
        /// </summary>
        public static bool IsConcrete(this Type type)
        {
            if (type.IsAbstract)
                return false;
            return type.IsGenericType == false || type.IsConstructedGenericType;
        }

        public static bool IsOpenGeneric(this Type type)
        {
            // Counts both generic definitions such as List<> and types that still hold unbound
            // parameters somewhere inside them.
            return type.GetTypeInfo().IsGenericTypeDefinition || type.GetTypeInfo().ContainsGenericParameters;
        }

        /// <summary>
        /// Checks the implemented interfaces, then the type itself, then recurses up the base chain
        /// until BaseType is null. Throws ArgumentException unless openGenericType is open; for
        /// example, List&lt;int&gt; against IEnumerable&lt;&gt; is true through its interfaces.
        /// </summary>
        public static bool IsAssignableToOpenGeneric(this Type type, Type openGenericType)
        {
            if (!openGenericType.IsOpenGeneric())
                throw new ArgumentException("openGenericType was not an open generic", nameof(openGenericType));

            foreach (var it in type.GetInterfaces())
            {
                if (it.IsGenericType && it.GetGenericTypeDefinition() == openGenericType)
                    return true;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == openGenericType)
                return true;

            var baseType = type.BaseType;
            if (baseType == null) return false;

            return baseType.IsAssignableToOpenGeneric(openGenericType);
        }

        public static bool IsStatic(this Type type)
        {
            // A C# static class is emitted as both abstract and sealed, so that pair is the test.
            return type.IsSealed && type.IsAbstract;
        }

        /// <summary>
        /// A method counts only when it is static and both it and its declaring type carry
        /// ExtensionAttribute; a method with no declaring type returns false.
        /// </summary>
        public static bool IsExtensionMethod(this MethodInfo method)
        {
            if (!method.IsStatic)
                return false;

            if (method.GetCustomAttributes<ExtensionAttribute>().None())
                return false;

            if (method.DeclaringType == null)
                return false;

            if (method.DeclaringType.GetCustomAttributes<ExtensionAttribute>().None())
                return false;

            return true;
        }

        public static bool IsExtensionMethodOn(this MethodInfo method, Type typeWeAreLookingFor)
        {
            if (!method.IsExtensionMethod())
            {
                return false;
            }

            // An extension method has its receiver as the first parameter, so First() finds it
            // once IsExtensionMethod has passed.
            var receiverType = method.GetParameters().First().ParameterType;

            if (receiverType == typeWeAreLookingFor)
                return true;

            // i.e. receiverType = IEnumerable<Person>
            // typeWeAreLookingFor = IEnumerable<>
            if (receiverType.IsClosedTypeOf(typeWeAreLookingFor))
                return true;

            // i.e. receiverType = IEnumerable<Person>
            // typeWeAreLookingFor = IEnumerable
            if (typeWeAreLookingFor.IsAssignableFrom(receiverType))
                return true;

            return false;
        }

        /// <summary>
        /// Async methods carry AsyncStateMachineAttribute, so its presence is the test; a method
        /// returning a Task without the async keyword gives false.
        /// </summary>
        public static bool IsAsync(this MethodInfo method)
        {
            var attributes = method.GetCustomAttributes();
            return attributes.OfType<AsyncStateMachineAttribute>().Any();
        }

        public static bool IsCompilerGenerated(this MethodInfo method)
        {
            var attributes = method.GetCustomAttributes();

            return attributes.OfType<CompilerGeneratedAttribute>().Any();
        }

        /// <summary>
        /// Returns the method unchanged when it is declared on an interface; otherwise it searches
        /// each implemented interface's map for this method as a target. TargetMethods and
        /// InterfaceMethods are parallel arrays, so the matching index gives the interface method.
        /// It returns the first match found, or null.
        /// </summary>
        public static MethodInfo? TryGetInterfaceMethod(this MethodInfo method)
        {
            var declaringType = method.DeclaringType;
            if (declaringType == null)
                return null;

            if (declaringType.IsInterface)
                return method;

            var possibleInterfaceMethods = declaringType.GetInterfaces()
                .Select(i => declaringType.GetInterfaceMap(i))
                .ToArray();
            for (var i = 0; i < possibleInterfaceMethods.Length; i++)
            {
                for (var targetIndex = 0; targetIndex < possibleInterfaceMethods[i].TargetMethods.Length; targetIndex++)
                {
                    if (possibleInterfaceMethods[i].TargetMethods[targetIndex] == method)
                        return possibleInterfaceMethods[i].InterfaceMethods[targetIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields every interface first, then the type itself and each base type up to the
        /// root, where BaseType is null and the loop ends.
        /// </summary>
        public static IEnumerable<Type> GetCompleteHierarchy(this Type type)
        {
            foreach (var i in type.GetInterfaces())
            {
                yield return i;
            }
            while (type != null)
            {
                yield return type;
                type = type.BaseType!;
            }
        }

        /// <summary>
        /// Collects the type argument of each IEventuallyHandleEvent&lt;&gt; or
        /// IEventuallyHandleEventOnEveryNode&lt;&gt; found in the handler's hierarchy; a handler
        /// implementing both for one event yields that event type twice.
        /// </summary>
        public static IEnumerable<Type> GetEventTypesForMessageBusHandler(this Type handlerType)
        {
            return handlerType.GetCompleteHierarchy()
                .Where(t => t.IsConstructedGenericType
                    && (t.GetGenericTypeDefinition() == typeof(CalvaDor.Extensibility.Mediator.IEventuallyHandleEvent<>)
                        || t.GetGenericTypeDefinition() == typeof(CalvaDor.Extensibility.Mediator.IEventuallyHandleEventOnEveryNode<>))
                )
                .Select(t => t.GenericTypeArguments.First())
                .ToArray();
        }

        /// <summary>
        /// Peels off Task&lt;&gt; layers recursively, so Task&lt;Task&lt;int&gt;&gt; gives int; a
        /// plain Task or any other type comes back as is.
        /// </summary>
        public static Type UnwrapTaskOf(this Type type)
        {
            if (!type.IsClosedTypeOf(typeof(Task<>)))
                return type;
            return type.GetGenericArguments().Single().UnwrapTaskOf();
        }

        public static string FriendlyName(this Type type)
        {
            return IntrospectionExtensions.GetTypeInfo(type).FriendlyName();
        }

        /// <summary>
        /// Strips the arity suffix after the backtick and appends arguments, so
        /// Dictionary&lt;string,int&gt; gives "Dictionary&lt;String,Int32&gt;". An open definition
        /// gets one comma fewer than its parameter count, so Dictionary&lt;,&gt; gives
        /// "Dictionary&lt;,&gt;" and List&lt;&gt; gives "List&lt;&gt;".
        /// </summary>
        public static string FriendlyName(this System.Reflection.TypeInfo type)
        {
            if (type.IsGenericType)
            {
                var name = type.GetGenericTypeDefinition().Name;
                var chompIndex = name.IndexOf("`", StringComparison.Ordinal);
                if (chompIndex > 0) name = name.Substring(0, chompIndex);
                if (type.IsConstructedGenericType)
                {
                    var innerTypes = string.Join(",", type.GenericTypeArguments.Select(p => p.FriendlyName()));
                    return name + "<" + innerTypes + ">";
                }

                var genericTypeParameterCount = new string(',', type.GenericTypeParameters.Length - 1);
                return name + "<" + genericTypeParameterCount + ">";
            }
            return type.Name;
        }

        public static IEnumerable<Type> InAssemblies(this IEnumerable<Type> types, params Assembly[] assemblies)
        {
            // Passing no assemblies yields no types, not every type.
            if (assemblies.Any())
                return types.Where(t => assemblies.Contains(t.Assembly));
            return Enumerable.Empty<Type>();
        }

        /// <summary>
        /// Walks the assembly-qualified name and keeps each type name with its assembly name,
        /// dropping the later comma-separated parts. "System.Int32, System.Private.CoreLib,
        /// Version=…" keeps text up to the second comma, giving "System.Int32,
        /// System.Private.CoreLib". The flags reset at every bracket, so each generic argument in
        /// [[…]] is trimmed the same way.
        /// </summary>
        public static string RemoveAssemblyDetails(this Type type)
        {
            var assemblyQualifiedName = type.AssemblyQualifiedName;

            var builder = new StringBuilder();
            var dropSpaceIfEncountered = false;
            var encounteredFirstComma = false;
            var insideBrackets = false;
            foreach (var _char in assemblyQualifiedName)
            {
                if (_char == '[')
                {
                    encounteredFirstComma = false;
                    dropSpaceIfEncountered = false;
                    insideBrackets = true;
                    builder.Append(_char);
                }
                else if (_char == ']')
                {
                    encounteredFirstComma = false;
                    dropSpaceIfEncountered = false;
                    insideBrackets = false;
                    builder.Append(_char);
                }
                else if (_char == ',')
                {
                    // Commas straight after an opening bracket, such as the rank commas in "[,,]",
                    // are copied; any ordinary character clears insideBrackets.
                    if (insideBrackets)
                    {
                        builder.Append(_char);
                    }
                    else if (!encounteredFirstComma)
                    {
                        encounteredFirstComma = true;
                        builder.Append(_char);
                    }
                    else
                    {
                        // Once a second comma is met, every ordinary character is dropped until
                        // the next bracket, not just spaces.
                        dropSpaceIfEncountered = true;
                    }
                }
                else
                {
                    insideBrackets = false;
                    if (!dropSpaceIfEncountered)
                    {
                        builder.Append(_char);
                    }
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// For int? this returns true with innerType int; for anything not built from
        /// Nullable&lt;&gt; it returns false and innerType is null.
        /// </summary>
        public static bool IsNullable(this Type type, out Type? innerType)
        {
            innerType = type.IsConstructedFrom(typeof(Nullable<>), out var nullableType)
                ? nullableType!.GenericTypeArguments[0]
                : null;
            return innerType != null;
        }

        /// <summary>
        /// Searches the type, then its base chain, then its interfaces, and returns the first
        /// closed generic built from genericType. Union drops duplicates, so a type appearing twice
        /// is checked once.
        /// </summary>
        static bool IsConstructedFrom(this Type? type, Type genericType, out Type? constructedType)
        {
            constructedType = new[] {type}
                .Union(type!.GetInheritanceChain())
                .Union(type.GetInterfaces())
                .FirstOrDefault(i => i.IsConstructedGenericType && i.GetGenericTypeDefinition() == genericType);
            return constructedType != null;
        }

        /// <summary>
        /// Lists base types from the immediate parent up to the root, excluding the type itself; a
        /// type with no base gives an empty array.
        /// </summary>
        static Type[] GetInheritanceChain(this Type type)
        {
            var chain = new List<Type>();
            for (var current = type; current.BaseType != null; current = current.BaseType)
                chain.Add(current.BaseType);
            return chain.ToArray();
        }
    }
}
