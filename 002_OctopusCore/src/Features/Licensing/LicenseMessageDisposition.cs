/*
 * Severity levels for license messages, from information up to error.
 */
namespace Octopus.Core.Features.Licensing;

public enum LicenseMessageDisposition
{
    Information,
    Notice,
    Warning,
    Error
}
