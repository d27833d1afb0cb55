namespace CalvaDor.Extensibility.HostServices.Deprecations;

/// <summary>
/// Tells extensions whether the bundled tools are deprecated, as a whole and tool by tool.
/// </summary>
public interface IDeprecationsApiService
{
    bool IsBundledToolingDeprecated { get; }

    bool IsTFBundledToolDeprecated { get; }

    bool IsAwsCliBundledToolDeprecated { get; }

    bool IsAwsPsBundledToolDeprecated { get; }

    bool IsAzureCliBundledToolDeprecated { get; }

    bool IsAzurePsBundledToolDeprecated { get; }
}
