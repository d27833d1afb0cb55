using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

/// <summary>
/// Hashes values with the installation id prefixed, so an id such as "Projects-1" gives a different
/// hash on each instance.
/// </summary>
public class AmplitudeInstanceScopedStringAnonymizer : IInstanceScopedStringAnonymizer
{
    readonly IInstallationIdProvider installationIdProvider;
    readonly IStringAnonymizer stringAnonymizer;

    public AmplitudeInstanceScopedStringAnonymizer(IInstallationIdProvider installationIdProvider, IStringAnonymizer stringAnonymizer)
    {
        this.installationIdProvider = installationIdProvider;
        this.stringAnonymizer = stringAnonymizer;
    }
    
    // This is used to give us a hashed string value that is scoped to a particular Octopus instance.
    // We do this so that if data goes across multiple instances, we get unique values per Octopus instance rather than clobbering
    public string Anonymize(string value) =>
        stringAnonymizer.Anonymize($"{installationIdProvider.GetInstallationId()}-{value}");
}
