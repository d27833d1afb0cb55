using System.Collections.Generic;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

/// <summary>
/// The constructors of the user resources, which declare the core User schema they conform to.
/// </summary>
public partial class ScimUser
{
    public ScimUser(string userName) : base(new List<string> { UserResourceSchema })
    {
        UserName = userName;
    }
}

public partial class ScimUserWithIdOnly
{
    public ScimUserWithIdOnly(string id) : base(new List<string> { ScimUser.UserResourceSchema })
    {
        Id = id;
    }
}
