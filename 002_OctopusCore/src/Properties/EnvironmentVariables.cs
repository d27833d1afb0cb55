/*
 * Reads process environment variables and converts them to typed values, treating a missing, empty
 * or whitespace-only value as absent. In that case each helper returns null, false or the caller's
 * default. Otherwise it converts the raw string, so a value that is present but malformed throws
 * instead of falling back to the default.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Properties;

public static class EnvironmentVariables
{
    /// <summary>
    /// Returns null when the variable is absent; with T = int, a value of "30" comes back as 30.
    /// </summary>
    public static T? TryGet<T>(string key) where T : struct
    {
        var value = Environment.GetEnvironmentVariable(key);

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return (T)Convert.ChangeType(value, typeof(T));
    }

    /// <summary>
    /// Returns false with a null value when the variable is absent; on true, value holds the
    /// converted result.
    /// </summary>
    public static bool TryGet<T>(string key, [NotNullWhen(true)] out T? value) where T : struct
    {
        var stringValue = Environment.GetEnvironmentVariable(key);

        if (string.IsNullOrWhiteSpace(stringValue))
        {
            value = null;
            return false;
        }

        value = (T)Convert.ChangeType(stringValue, typeof(T));
        return true;
    }

    public static T TryGetOrDefault<T>(string key, T defaultValue) where T : struct
    {
        var stringValue = Environment.GetEnvironmentVariable(key);

        if (string.IsNullOrWhiteSpace(stringValue))
        {
            return defaultValue;
        }

        // A value that Convert.ChangeType cannot turn into T throws here instead of returning
        // defaultValue.
        return (T)Convert.ChangeType(stringValue, typeof(T));
    }

    public static string TryGetOrDefault(string key, string defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(key);

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        return value;
    }

    /// <summary>
    /// Same as the single-argument TryGet, but reads from the given scope (process, user or
    /// machine) instead of only the current process.
    /// </summary>
    public static T? TryGet<T>(string key, EnvironmentVariableTarget target) where T : struct
    {
        var value = Environment.GetEnvironmentVariable(key, target);

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return (T)Convert.ChangeType(value, typeof(T));
    }

    public static TimeSpan TryGetTimeSpanOrDefault(string environmentVariableName, TimeSpan defaultValue)
    {
        var stringValue = Environment.GetEnvironmentVariable(environmentVariableName);

        if (string.IsNullOrWhiteSpace(stringValue))
        {
            return defaultValue;
        }

        // TimeSpan.Parse reads text such as "00:05:00" as five minutes and throws on text it
        // cannot parse.
        return TimeSpan.Parse(stringValue);
    }
}
