/*
 * Message contracts for SCIM user resources. Each carries a schemas list fixed by its constructor,
 * and its properties are named for Newtonsoft serialisation with the SCIM attribute names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

public abstract class ScimResource
{
    protected ScimResource(List<string> schemas) => Schemas = schemas;

    [JsonProperty("schemas")]
    [Required]
    public List<string> Schemas { get; set; }
}

public partial class ScimUser : ScimResource
{
    /// <summary>
    /// New users always start with the core User schema as their only entry.
    /// </summary>
    public ScimUser(string userName) : base(new List<string> { UserResourceSchema })
    {
        UserName = userName;
    }

    /// <summary>
    /// The static fields are marked ignored for System.Text.Json; they hold the schema URN and the
    /// resource type name rather than per-user data.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public static readonly string UserResourceSchema = "urn:ietf:params:scim:schemas:core:2.0:User";

    [System.Text.Json.Serialization.JsonIgnore]
    public static readonly string ResourceType = "User";

    [Optional]
    [JsonProperty("externalId")]
    public string ExternalId { get; set; }

    [JsonProperty("userName")]
    [Required]
    public string UserName { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [Optional]
    [JsonProperty("emails")]
    public List<ScimEmail> Emails { get; set; }

    [Optional]
    [JsonProperty("active")]
    public bool Active { get; set; }
}

public partial class ScimUserWithIdOnly : ScimResource
{
    /// <summary>
    /// Carries just the id while still declaring the User schema.
    /// </summary>
    public ScimUserWithIdOnly(string id) : base(new List<string> { ScimUser.UserResourceSchema })
    {
        Id = id;
    }

    [JsonProperty("id")] [Required] public string Id { get; }
}

/// <summary>
/// Full user representation plus the id, which is set once in the constructor.
/// </summary>
public class ScimUserWithId : ScimUser
{
    public ScimUserWithId(string id, string userName) : base(userName)
    {
        Id = id;
    }

    [JsonProperty("id")]
    [Required]
    public string Id { get; }
}
