/*
 * Pairs one license message text with its disposition.
 */
namespace CalvaDor.ExecutionsV2.Model.Licensing
{
    public record ExecutionsLicenseMessage(
        ExecutionsLicenseMessageDisposition Disposition,
        string Message);
}
