/*
 * Reports the total number of users across the whole system as one telemetry value. It uses the
 * counter's system-wide count, not a per-space one. The count is taken synchronously; awaiting a
 * completed task only satisfies the asynchronous collector signature.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class UsersCountCollector : ISystemTelemetryCollector
    {
        private readonly ICountDocuments<User, UserId> usersCounter;

        public UsersCountCollector(ICountDocuments<User, UserId> usersCounter)
        {
            this.usersCounter = usersCounter;
        }

        public string TelemetryKey => "users";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            return new KeyValuePair<string, object>(TelemetryKey,
                usersCounter.SystemWideCount());
        }
    }
}
