/*
 * Turns an optional certificate type string into a CertificateType, ignoring case; null or empty
 * gives null, and unrecognised text throws a ControlledFailureException.
 */
using System;
using Octopus.Shared;

namespace CalvaDor.Commands
{
    public static class CertificateCommandHelpers
    {
        public static CertificateType? ParseCertificateType(string certificateType)
        {
            if (string.IsNullOrEmpty(certificateType)) return null;

            // Enum.TryParse also accepts numeric strings.
            if (Enum.TryParse(certificateType, true, out CertificateType specifiedType))
            {
                return specifiedType;
            }

            throw new ControlledFailureException($"Invalid certificate type '{certificateType}'. Valid options are: 'tentacle' or 'grpc'");
        }
    }
}
