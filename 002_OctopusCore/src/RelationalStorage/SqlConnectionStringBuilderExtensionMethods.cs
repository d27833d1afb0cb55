using Microsoft.Data.SqlClient;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Contains extension methods for the .NET SqlConnectionStringBuilder class
/// </summary>
public static class SqlConnectionStringBuilderExtensionMethods
{
    /// <summary>
    /// Sets the reference to a DbConnectionStringBuilder value if is not already set.
    /// </summary>
    /// <param name="propertyName">Property name to override</param>
    /// <param name="overrideValue">If the value doesn't exist the value will be set to this</param>
    public static void OverrideConnectionStringPropertyValueIfNotSet(
        this SqlConnectionStringBuilder connectionStringBuilder,
        string propertyName,
        object overrideValue)
    {
        // ShouldSerialize is false when the key is absent from the string, so an explicit user
        // setting is never replaced, even when it equals the default.
        if (!connectionStringBuilder.ShouldSerialize(propertyName))
            connectionStringBuilder[propertyName] = overrideValue;
    }
}
