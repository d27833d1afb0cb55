/*
 * Chooses whether certificate loading requires a valid date or allows an invalid one.
 */
namespace Octopus.Core.Certificates
{
    public enum CertificateValidation
    {
        RequireValidDate,
        AllowInvalidDate
    }
}
