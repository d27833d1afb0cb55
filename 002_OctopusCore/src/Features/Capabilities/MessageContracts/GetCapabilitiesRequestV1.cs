/*
 * Defines the message pair for listing capabilities: a request with no fields and a response
 * carrying the array of names.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Capabilities.MessageContracts;

[MessageContract]
public class GetCapabilitiesRequestV1
    : IRequest<GetCapabilitiesRequestV1, GetCapabilitiesResponseV1>, ISystemScoped
{
}

[MessageContract]
public class GetCapabilitiesResponseV1
{
    protected GetCapabilitiesResponseV1()
    {
    }

    /// <summary>
    /// Chains to the protected parameterless constructor, which lets an instance be created without
    /// arguments and filled through the setters.
    /// </summary>
    public GetCapabilitiesResponseV1(string[] capabilities) : this()
    {
        Capabilities = capabilities;
    }

    [Required]
    public string[] Capabilities { get; set; }
}
