/*
 * Lists the distinct operating system names across all workers. Handle reads every worker through
 * the full-table cache, takes each one's OperatingSystem, drops duplicates that differ only in
 * case, and returns the names sorted.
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
    public class GetAllWorkerOperatingSystemNamesRequestHandler : IHandleRequest<GetAllWorkerOperatingSystemNamesRequest, GetAllWorkerOperatingSystemNamesResponse>
    {
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;

        public GetAllWorkerOperatingSystemNamesRequestHandler(IReadOnlyDocumentStore<Worker, string> workerDocumentStore)
        {
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<GetAllWorkerOperatingSystemNamesResponse> Handle(GetAllWorkerOperatingSystemNamesRequest request, CancellationToken cancellationToken)
        {
            // Distinct keeps the first spelling it meets, so "Windows" and "windows" give one
            // entry in whichever case the loaded list holds first. The sort then uses the default
            // string comparer, not an ordinal one.
            var osNames = (await workerDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken))
                .Select(w => w.OperatingSystem)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(o => o)
                .ToArray();

            return new GetAllWorkerOperatingSystemNamesResponse(osNames);
        }
    }
}
