/*
 * A system-scoped command that changes the current license, in which license text and serial
 * number are both optional and nullable; it is answered with a license resource response.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class ModifyCurrentLicenseCommand : ICommand<ModifyCurrentLicenseCommand, ModifyCurrentLicenseResponse>, ISystemScoped
{
    [Optional]
    public string? LicenseText { get; set; }

    [Optional]
    public string? SerialNumber { get; set; }
}
