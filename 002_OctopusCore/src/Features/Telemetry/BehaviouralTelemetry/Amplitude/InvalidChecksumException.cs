/*
 * Domain exception with a fixed message, raised when a provided checksum does not match the
 * contents.
 */
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude
{
    public class InvalidChecksumException : DomainException
    {
        public InvalidChecksumException() : base("Provided Checksum does not match contents")
        {
        }
    }
}
