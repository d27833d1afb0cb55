/*
 * Reply to a gateway registration, carrying the gateway resource and an authentication token, both
 * marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Features.Kubernetes.ArgoCd.MessageContracts;

public class RegisterArgoCDGatewayResponse : IResponse
{
    public RegisterArgoCDGatewayResponse(ArgoCDGatewayResource resource, string authenticationToken)
    {
        Resource = resource;
        AuthenticationToken = authenticationToken;
    }

    [Required]
    public ArgoCDGatewayResource Resource { get; set; }
    [Required]
    public string AuthenticationToken { get; set; }
}
