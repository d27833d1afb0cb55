/*
 * Holds the message-contract reply carrying the user and license properties that the handler
 * assembles. Every property is marked Required except LicenseSerialNumberHash. The constructor
 * takes the values in the same order as the properties are declared, so callers must keep that
 * positional order.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Adora.MessageContracts;

[MessageContract]
public class GetAdoraUserPropertiesBffResponse
{
    public GetAdoraUserPropertiesBffResponse(string userId, string installationId, bool isTrial, string licenseId, string hostEnvironment, string licenseSerialNumberHash)
    {
        UserId = userId;
        InstallationId = installationId;
        IsTrial = isTrial;
        LicenseId = licenseId;
        HostEnvironment = hostEnvironment;
        LicenseSerialNumberHash = licenseSerialNumberHash;
    }
    
    [Required] public string UserId { get; set; }
    [Required] public string InstallationId { get; set; }
    [Required] public bool IsTrial { get; set; }
    [Required] public string LicenseId { get; set; }
    [Required] public string HostEnvironment { get; set; }
    /// <summary>
    /// This is the only property marked Optional, so contract consumers may see it absent.
    /// </summary>
    [Optional] public string LicenseSerialNumberHash { get; set; }
}
