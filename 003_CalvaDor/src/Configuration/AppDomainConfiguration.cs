using System;
using System.Runtime.CompilerServices;

namespace CalvaDor.Configuration;

public class AppDomainConfiguration
{
    public static TimeSpan RegexDefaultMatchTimeout => TimeSpan.FromSeconds(2);

    /// <summary>
    /// Configure the RegEx default match timeout when the server starts.
    /// </summary>
    [ModuleInitializer]
    internal static void SetDefaultRegexMatchTimeout()
    {
        AppDomain.CurrentDomain.SetData("REGEX_DEFAULT_MATCH_TIMEOUT", RegexDefaultMatchTimeout);
    }
}
