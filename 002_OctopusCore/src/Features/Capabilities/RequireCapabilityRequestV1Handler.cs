/*
 * Answers whether a given name belongs to the same set of capability types that the listing
 * handler reports, using the same three filters on the scanned types.
 */
using Autofac;
using Octopus.Core.Features.Capabilities.MessageContracts;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Capabilities;

public class RequireCapabilityRequestV1Handler : IHandleRequest<RequireCapabilityRequestV1, RequireCapabilityResponseV1>
{
    public async Task<RequireCapabilityResponseV1> Handle(RequireCapabilityRequestV1 request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Any stops at the first match and returns false for an unknown name. Because
        // string.Equals with a comparison returns false for null, a null Capability never matches.
        return new RequireCapabilityResponseV1(AppDomainScanner.OctopusTypes
                                                                .Where(t => !t.IsAbstract)
                                                                .Where(t => t.IsClosedTypeOf(typeof(ICommand<,>))
                                                                            || t.IsClosedTypeOf(typeof(IRequest<,>)))
                                                                .Where(t => t.IsNotOnCapabilitiesExcludeList())
                                                                .Any(t => t.Name.Equals(request.Capability, StringComparison.OrdinalIgnoreCase)));
    }
}
