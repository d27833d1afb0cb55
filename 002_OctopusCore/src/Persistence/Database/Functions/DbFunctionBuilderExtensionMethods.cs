using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions;

/// <summary>
/// Gives the named parameters of a mapped database function their store type mappings, so their
/// values are sent with those types rather than inferred ones.
/// </summary>
public static class DbFunctionBuilderExtensionMethods
{
    public static DbFunctionBuilder HasParameters(this DbFunctionBuilder builder, (string name, RelationalTypeMapping typeMapping)[] parameterTypeMappings)
    {
        foreach (var (name, typeMapping) in parameterTypeMappings)
        {
            var parameter = builder.HasParameter(name);
            parameter.HasStoreType(typeMapping.StoreType);
            parameter.Metadata.TypeMapping = typeMapping;
        }

        return builder;
    }
}
