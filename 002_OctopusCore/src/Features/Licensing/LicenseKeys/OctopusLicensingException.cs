/*
 * Exception type for licensing errors, with the usual empty, message and message-with-inner
 * constructors passing straight to Exception.
 */
using System;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    public class OctopusLicensingException : Exception
    {
        public OctopusLicensingException()
        {
        }

        public OctopusLicensingException(string message) : base(message)
        {
        }

        public OctopusLicensingException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
