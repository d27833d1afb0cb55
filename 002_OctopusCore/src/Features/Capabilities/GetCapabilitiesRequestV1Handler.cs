/*
 * Answers a capabilities query with the sorted simple names of every non-abstract scanned type
 * that closes ICommand<,> or IRequest<,>, leaving out the excluded types.
 */
using Autofac;
using Octopus.Core.Features.Capabilities.MessageContracts;
using Octopus.Core.Infrastructure.AssemblyScanning;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Capabilities;

public class GetCapabilitiesRequestV1Handler : IHandleRequest<GetCapabilitiesRequestV1, GetCapabilitiesResponseV1>
{
    public async Task<GetCapabilitiesResponseV1> Handle(GetCapabilitiesRequestV1 request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // Names are sorted with the default string comparer and are not deduplicated, so two such
        // types with the same simple name in different namespaces both appear. Awaiting a
        // completed task only makes the method async; the list is built synchronously.
        return new GetCapabilitiesResponseV1(AppDomainScanner.OctopusTypes
                                                 .Where(t => !t.IsAbstract)
                                                 .Where(t => t.IsClosedTypeOf(typeof(ICommand<,>))
                                                             || t.IsClosedTypeOf(typeof(IRequest<,>)))
                                                 .Where(t => t.IsNotOnCapabilitiesExcludeList())
                                                 .Select(t => t.Name)
                                                 .OrderBy(x => x)
                                                 .ToArray()
        );
    }
}
