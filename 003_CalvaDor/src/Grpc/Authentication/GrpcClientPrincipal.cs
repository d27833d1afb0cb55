/*
 * A principal that is also its own identity, named by the client's id, with permissions supplied
 * by each subclass.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.Authentication;

public abstract class GrpcClientPrincipal : ClaimsPrincipal, IIdentity
{
    protected GrpcClientPrincipal(GrpcClientId clientId, string authenticationType)
    {
        ClientId = clientId;
        AuthenticationType = authenticationType;
    }

    public GrpcClientId ClientId { get; }

    public string Name => ClientId.Value.ToString();

    public string AuthenticationType { get; }

    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(AuthenticationType);

    public override IIdentity? Identity => this;

    /// <summary>
    /// Each access builds a new ClaimsIdentity wrapping this identity, so claims added to one are
    /// not seen on the next access.
    /// </summary>
    public override IEnumerable<ClaimsIdentity> Identities => new[] { new ClaimsIdentity(Identity) };

    public abstract Permission[] Permissions { get; }
}
