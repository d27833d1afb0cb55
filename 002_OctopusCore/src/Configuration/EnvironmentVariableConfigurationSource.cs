/*
 * Fills the writable string properties of a configuration object from environment variables. The
 * object's Scope and each property's name, or its EnvironmentVariableNameAttribute override, form
 * the variable name. The value is looked up through the caller's callback.
 */
using System;
using System.Reflection;
using Octopus.TinyTypes;

namespace Octopus.Core.Configuration;

public static class EnvironmentVariableConfigurationSource
{
    public static void Populate(object activatingInstance, Func<string, string, string> getValueCallback)
    {
        if (getValueCallback == null) throw new ArgumentNullException(nameof(getValueCallback));

        // Objects that do not implement the interface are ignored rather than rejected, so the
        // activation hook can pass any instance.
        if (activatingInstance is not IEnvironmentVariableConfiguration configurationInstanceToModify)
        {
            return;
        }

        var propertyInfos = configurationInstanceToModify.GetType().GetProperties();

        foreach (var propertyInfo in propertyInfos)
        {
            var attribute = propertyInfo.GetCustomAttribute<EnvironmentVariableNameAttribute>();

            // We only support string properties for now
            if (propertyInfo.PropertyType != typeof(string) || !propertyInfo.CanWrite) continue;

            // An attribute with a null, empty or whitespace name falls back to the property name.
            var propertyName = string.IsNullOrWhiteSpace(attribute?.Name) ? propertyInfo.Name : attribute.Name;
            // For example, Scope "Foo" and property "Bar" give "OCTOPUS__Foo__Bar".
            var environmentVariableName = $"OCTOPUS__{configurationInstanceToModify.Scope}__{propertyName}";

            var propertyValue = getValueCallback(environmentVariableName, string.Empty);
            // Empty or whitespace results leave the property untouched, so values set in the
            // object's initializers act as defaults.
            if (!string.IsNullOrWhiteSpace(propertyValue))
            {
                propertyInfo.SetValue(configurationInstanceToModify, propertyValue);
            }
        }
    }
}
