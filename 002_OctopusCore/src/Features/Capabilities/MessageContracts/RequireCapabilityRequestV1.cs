/*
 * Defines the message pair that asks whether one named capability exists and answers with a single
 * flag.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Capabilities.MessageContracts;

[MessageContract]
public class RequireCapabilityRequestV1 : IRequest<RequireCapabilityRequestV1, RequireCapabilityResponseV1>, ISystemScoped
{
    protected RequireCapabilityRequestV1()
    {
    }

    /// <summary>
    /// The handler compares this name ordinally and ignoring case against simple type names, so
    /// "requirecapabilityrequestv1" matches RequireCapabilityRequestV1.
    /// </summary>
    public RequireCapabilityRequestV1(string capability) : this()
    {
        Capability = capability;
    }

    [Required]
    public string Capability { get; set; }
}

[MessageContract]
public class RequireCapabilityResponseV1
{
    protected RequireCapabilityResponseV1()
    {
    }

    public RequireCapabilityResponseV1(bool exists) : this()
    {
        Exists = exists;
    }

    [Required]
    public bool Exists { get; set; }
}
