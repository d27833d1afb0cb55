/*
 * Loads the server task retention record, whose NumberOfDaysToKeep and NumberToKeep
 * ServerTaskCleaner uses, inside its own unit of work on each call.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public class ServerTaskRetentionConfigurationProvider : IServerTaskRetentionConfigurationProvider
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public ServerTaskRetentionConfigurationProvider(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }
        public async Task<ServerTaskRetentionConfiguration> GetConfiguration(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, ServerTaskRetentionConfiguration>(async (queryExecutor, ct) =>
            {
                // The record has the fixed id servertaskretention and is read with all
                // permissions, so the current user's permissions do not limit the read.
                var serverTaskRetentionConfiguration = await queryExecutor.AsUserWithAllPermissions().LoadRequiredAsync<ServerTaskRetentionConfiguration>("servertaskretention", ct);
                return serverTaskRetentionConfiguration;
            }, cancellationToken, "GetConfiguration");
        }
    }
}
