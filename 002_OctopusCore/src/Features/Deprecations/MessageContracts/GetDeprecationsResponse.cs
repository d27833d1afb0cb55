/*
 * Wraps the DeprecationDetails list built by GetDeprecationsRequestHandler. The setter is
 * protected, so outside code sets the list only through the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Deprecations.MessageContracts;

[MessageContract]
public class GetDeprecationsResponse
{
    protected GetDeprecationsResponse()
    {
    }

    public GetDeprecationsResponse(IList<DeprecationDetails> deprecations)
    {
        Deprecations = deprecations;
    }

    [Required]
    public IList<DeprecationDetails> Deprecations { get; protected set; }
}
