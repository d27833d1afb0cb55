/*
 * Supplies the public-key certificate used to check license signatures. The static constructor
 * decodes the embedded base64 text once per application domain, so every instance hands out the
 * same shared certificate object. If decoding throws, each later use of the type throws
 * TypeInitializationException.
 */
using System.Security.Cryptography.X509Certificates;
using Octopus.Shared.Security.Certificates;

namespace Octopus.Core.Licensing
{
    public class LicenseVerificationCertificateProvider : ILicenseVerificationCertificateProvider
    {
        const string License = @"MIIBKTCB1KADAgECAhAgy0BhqDvwmJRX138VaZ8hKU1NNMqFDQx7UBOSJFVHYGThMpDJGlHLAAUQLj6bvJ8wmYJthJOzOIaHQOVkGuE8FUVsEHOiTncPTsJlMYQkZecyYOQsQOFsAIInRqBBUgBQFRIREq9bxP8uvVEbaOTjHLIIIdixuuhU3a8BRDPUKENPYPQRXlLNxUnn/FJ+JrooxG9BBKzAEosVcTRlJloZtegMsyZ4xP5rdwVNGixm4IGzctDLS2K+jeVXhIZ66cEJp5aTi0k+9TUMTMPKPA4OKRxIAHj3CQLRWMPYI9QCy1jtp+YWBzFGr+EDyMzMzeEg5VPcN/GgybkxCEgF+a2z1Xrhqg8VUMY1zsl7CqSjscc/P5r5ut2AYsigCCPMVD==";
        static readonly X509Certificate2 Certificate;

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
