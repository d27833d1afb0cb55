/*
 * Lists the distinct shell names in use across all workers. Handle reads every worker through the
 * full-table cache, takes each one's ShellName, removes duplicates that differ only in case, and
 * returns the sorted array in the response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Workers
{
    public class GetAllWorkerOperatingSystemShellNamesRequestHandler : IHandleRequest<GetAllWorkerOperatingSystemShellNamesRequest, GetAllWorkerOperatingSystemShellNamesResponse>
    {
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;

        public GetAllWorkerOperatingSystemShellNamesRequestHandler(IReadOnlyDocumentStore<Worker, string> workerDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<GetAllWorkerOperatingSystemShellNamesResponse> Handle(GetAllWorkerOperatingSystemShellNamesRequest request, CancellationToken cancellationToken)
        {
            // Names that differ only in capitals collapse to the first spelling met in the loaded
            // list. The sort that follows uses the default culture-aware string comparer, so the
            // order can differ from an ordinal sort.
            var osNames = (await workerDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
                .Select(w => w.ShellName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(o => o)
                .ToArray();

            return new GetAllWorkerOperatingSystemShellNamesResponse(osNames);
        }
    }
}
