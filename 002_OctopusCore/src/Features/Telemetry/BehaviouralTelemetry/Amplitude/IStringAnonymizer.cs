/*
 * Returns an anonymized form of the input string.
 */
namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public interface IStringAnonymizer
{
    string Anonymize(string input);
}
