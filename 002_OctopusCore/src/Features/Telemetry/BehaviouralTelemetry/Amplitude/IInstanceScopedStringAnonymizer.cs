namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

/// <summary>
/// Turns a value into an anonymous one that is the same for the same value on this installation
/// but differs between installations, so analytics events can be grouped without revealing names.
/// </summary>
public interface IInstanceScopedStringAnonymizer
{
    string Anonymize(string value);
}
