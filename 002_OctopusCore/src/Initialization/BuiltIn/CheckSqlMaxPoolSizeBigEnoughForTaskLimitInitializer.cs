/*
 * Warns at startup when the SQL connection pool size in the store's connection string is below the
 * size recommended for the license's effective task limit. It only reads the license and the
 * connection string, and it logs rather than throws, so startup carries on either way.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Features.Licensing;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class CheckSqlMaxPoolSizeBigEnoughForTaskLimitInitializer : IInitializeRelationalStore
{
    readonly ILogger logger;
    readonly ILicenseChecker licenseChecker;

    public CheckSqlMaxPoolSizeBigEnoughForTaskLimitInitializer(ILogger logger, ILicenseChecker licenseChecker)
    {
        this.logger = logger;
        this.licenseChecker = licenseChecker;
    }

    public ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        var taskLimit = licenseChecker.GetLicenseLimits().GetEffectiveTaskLicenseLimit();

        // An unlimited license gives no task count to size the pool against, so the whole check is
        // skipped.
        if (!taskLimit.IsUnlimited)
        {
            var connectionStringBuilder = new SqlConnectionStringBuilder(store.ConnectionString);
            // When the connection string sets no Max Pool Size, the builder reports the library
            // default (100), and that value is what gets compared.
            var maxPoolSize = connectionStringBuilder.MaxPoolSize;
            var recommendedMaxPoolSize =
                SqlConnectionMaxPoolSizeRecommender.RecommendMaxPoolSize(taskLimit.EffectiveLimit);

            // Equal values pass, and only a strictly smaller pool logs the warning.
            if (maxPoolSize < recommendedMaxPoolSize)
                logger.Warning(
                    "The maximum SQL connection pool size is currently {MaxPoolSize} while the task limit determined by the license is {TaskLimitDescription}. To leave room for connections made by tasks, it is recommended to raise the max pool size to at least {RecommendedMaxPoolSize}.",
                    maxPoolSize,
                    taskLimit.LicenseLimitDescription,
                    recommendedMaxPoolSize
                );
        }

        return ValueTask.CompletedTask;
    }
}
