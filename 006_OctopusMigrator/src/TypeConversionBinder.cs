/*
 * Lets Json.NET resolve a type name recorded in serialized data to a different type. Registered
 * assembly-and-type pairs map to replacement types, and anything unregistered falls back to the
 * default binder.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Serialization;

namespace Octopus.Migrator
{
    public class TypeConversionBinder : DefaultSerializationBinder
    {
        internal static readonly TypeConversionBinder Instance = new TypeConversionBinder();

        readonly Dictionary<string, Type> registeredConversion = new Dictionary<string, Type>();

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (!registeredConversion.ContainsKey(UniqueName(assemblyName, typeName)))
                return base.BindToType(assemblyName, typeName);

            return registeredConversion[UniqueName(assemblyName, typeName)];
        }

        public void RegisterTypeConversion(string originalAssemblyName, string originalTypeName, Type newType)
        {
            // Dictionary.Add throws if the same pair is registered twice.
            registeredConversion.Add(UniqueName(originalAssemblyName, originalTypeName), newType);
        }

        static string UniqueName(string assemblyName, string typeName)
        {
            // Assembly "A" and type "T" give the key "A~T", so a lookup must match both parts
            // exactly.
            return string.Format("{0}~{1}", assemblyName, typeName);
        }
    }
}
