/*
 * Levels for license messages, from Information, the default, to Error.
 */
namespace CalvaDor.ExecutionsV2.Model.Licensing;

public enum ExecutionsLicenseMessageDisposition
{
    Information,
    Notice,
    Warning,
    Error
}
