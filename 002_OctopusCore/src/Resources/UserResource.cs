/*
 * Describes a user account with display and login names, flags and email address. It also holds an
 * optional password, linked identities and the creation time. Data annotations put length and
 * required limits on these fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources;

public class UserResource : Resource<string>
{
    public UserResource()
    {
        // Identities starts as an empty array, not null.
        Identities = new IdentityResource[0];
    }

    [StringLength(64)]
    public string? Username { get; set; }

    [Required(ErrorMessage = "Please enter a Display name.")]
    [StringLength(64, ErrorMessage = "Please enter a Display name with less than 64 characters.")]
    public string DisplayName { get; set; }

    public bool IsActive { get; set; }
    public bool IsService { get; set; }

    [StringLength(256)]
    [DataType(DataType.EmailAddress)]
    public string? EmailAddress { get; set; }

    public bool CanPasswordBeEdited { get; set; }
    public bool IsRequestor { get; set; }

    /// <summary>
    /// When Password is null it is omitted from the JSON, so payloads without a password carry no
    /// Password field at all. A supplied password is checked against PasswordComplexity.
    /// </summary>
    [PasswordComplexity]
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Password { get; set; }

    public IdentityResource[] Identities { get; set; }

    public DateTimeOffset Created { get; set; }
}
