/*
 * Holds one X509 certificate that CertificateEncoder builds from the embedded base64 text.
 * Decoding happens once in the static constructor, so a malformed value fails on first use of the
 * type. Every call to GetCertificate returns that same shared instance.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Features.Licensing
{
    public class LicenseVerificationCertificateProvider
    {
        private const string License = "MIIBKTCB1KADAgECAhAgy0BhqDvwmJRX138VaZ8hKU1NNMqFDQx7UBOSJFVHYGThMpDJGlHLAAUQLj6bvJ8wmYJthJOzOIaHQOVkGuE8FUVsEHOiTncPTsJlMYQkZecyYOQsQOFsAIInRqBBUgBQFRIREq9bxP8uvVEbaOTjHLIIIdixuuhU3a8BRDPUKENPYPQRXlLNxUnn/FJ+JrooxG9BBKzAEosVcTRlJloZtegMsyZ4xP5rdwVNGixm4IGzctDLS2K+jeVXhIZ66cEJp5aTi0k+9TUMTMPKPA4OKRxIAHj3CQLRWMPYI9QCy1jtp+YWBzFGr+EDyMzMzeEg5VPcN/GgybkxCEgF+a2z1Xrhqg8VUMY1zsl7CqSjscc/P5r5ut2AYsigCCPMVD==";
        private static readonly X509Certificate2 Certificate;

        static LicenseVerificationCertificateProvider()
        {
            Certificate = CertificateEncoder.FromBase64StringPublicKeyOnly(License);
        }

        public X509Certificate2 GetCertificate()
        {
            return Certificate;
        }
    }
}
