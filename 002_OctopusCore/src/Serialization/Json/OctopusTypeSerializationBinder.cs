/*
 * Shortens type names for Octopus types during JSON type-name handling. It writes only the short
 * name, and when reading it resolves a name against the scanned Octopus types first.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Infrastructure.AssemblyScanning;

namespace Octopus.Core.Serialization.Json;

public class OctopusTypeSerializationBinder : DefaultSerializationBinder
{
    public override Type BindToType(string assemblyName, string typeName)
    {
        // The match uses the short type name only and ignores assemblyName. If two scanned types
        // share a name, the first one found wins. Any name not found falls back to normal
        // assembly-based binding.
        var type = AppDomainScanner
            .OctopusTypes
            .FirstOrDefault(t => t.Name == typeName);
        return type ?? base.BindToType(assemblyName, typeName);
    }

    //When serialising types in Octopus just serialise the type name
    public override void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
    {
        // Only types in the scanned set get the short name, which keeps this method in step with
        // BindToType. Every other type keeps the default assembly-qualified binding.
        if (AppDomainScanner.OctopusTypes.Any(t => t == serializedType))
        {
            assemblyName = null;
            typeName = serializedType.Name;
        }
        else
        {
            base.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
