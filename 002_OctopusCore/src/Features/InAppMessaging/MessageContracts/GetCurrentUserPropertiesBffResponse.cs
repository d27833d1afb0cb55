/*
 * Carries the current user's properties from the handler to the caller. The constructor sets every
 * property. The Required and Optional attributes mark which fields consumers can rely on.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.InAppMessaging.MessageContracts;

[MessageContract]
public class GetCurrentUserPropertiesBffResponse
{
    public GetCurrentUserPropertiesBffResponse(string uniqueId, string username, string displayName, string emailAddress, DateTimeOffset created, Guid installationId, string version, string licenseSerialNumberHash, string? startVersion)
    {
        UniqueId = uniqueId;
        Username = username;
        DisplayName = displayName;
        EmailAddress = emailAddress;
        Created = created;
        InstallationId = installationId;
        Version = version;
        LicenseSerialNumberHash = licenseSerialNumberHash;
        StartVersion = startVersion;
    }
    
    [Required]public string UniqueId { get; set; }
    [Required]public string Username { get; set; }
    /// <summary>
    /// Holds the user document's creation time, which is also the cut-off the handler used to pick
    /// StartVersion.
    /// </summary>
    [Required]public DateTimeOffset Created { get; set; }
    [Required] public Guid InstallationId { get; set; }
    [Required] public string Version { get; set; }
    
    /// <summary>
    /// Marked Optional but typed non-nullable, because the handler substitutes an empty string when
    /// the user has no display name. Email follows the same pattern.
    /// </summary>
    [Optional] public string DisplayName { get; set; }
    [Optional] public string EmailAddress { get; set; }
    [Optional] public string? LicenseSerialNumberHash { get; set; }
    /// <summary>
    /// Null when no installation record predates the user's creation.
    /// </summary>
    [Optional] public string? StartVersion { get; set; }
}
