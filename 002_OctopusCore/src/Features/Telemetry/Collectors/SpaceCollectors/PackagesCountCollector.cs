/*
 * Counts packages in the built-in package index for one space or for all spaces. Each method runs
 * inside a unit of work from the injected executor. It scopes that unit's query executor, passes
 * it through AsUserWithAllPermissions and builds a BuiltInPackageIndex on it to read the count.
 * The index and the query executor are used only inside the delegate, so they do not outlive the
 * unit of work.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class PackagesCountCollector : ISpaceTelemetryCollector
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public PackagesCountCollector(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public string TelemetryKey => "packages";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // The delegate ignores the token it receives; the outer cancellation token goes to
            // Execute instead.
            return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
            {
                await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

                // The text argument to ForSpace is a reason string. The scoped executor then goes
                // through AsUserWithAllPermissions before the index is built on it.
                var builtInPackageIndex = new BuiltInPackageIndex(queryExecutor
                                                                  .ForSpace(spaceId, "Telemetry is collected for the space specified in the method parameters.")
                                                                  .AsUserWithAllPermissions());
                var result = builtInPackageIndex.GetCount();

                return KeyValuePair.Create(TelemetryKey, (object)result);
            }, cancellationToken);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
            {
                await Task.CompletedTask; // to make method effectively asynchronous without needing cancellation token

                // Same steps as the per-space method, but scoped to every space partition.
                var builtInPackageIndex = new BuiltInPackageIndex(queryExecutor
                                                                  .ForAllSpacePartitions("Telemetry is collected for all spaces.")
                                                                  .AsUserWithAllPermissions());
                var result = builtInPackageIndex.GetCount();

                return KeyValuePair.Create(TelemetryKey, (object)result);
            }, cancellationToken);
        }
    }
}
