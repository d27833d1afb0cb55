using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Resources;

/// <summary>
/// Only MessagePolicy decides whether the message is shown, so a non-null Message alone is not
/// enough.
/// </summary>
public class LicenseMessageResource
{
    /// <summary>
    /// The message to be displayed to the user.
    /// </summary>
    public string? Message { get; set; }
    /// <summary>
    /// The disposition of the message. This can be used to determine the severity of the message.
    /// </summary>
    public LicenseMessageDisposition Disposition { get; set; }
    /// <summary>
    /// The policy that determines how and when the message should be shown to the user.
    /// If this is null, then the user should not be displayed the message.
    /// </summary>
    public LicenseMessagePolicy? MessagePolicy { get; set; }
}
