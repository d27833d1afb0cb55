/*
 * Seeds the default GitHub app configuration on first start. It loads the record under a fixed
 * string id in a read-committed transaction and inserts a default-constructed one, then commits,
 * only when nothing is stored yet.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

public class GitHubAppConfigurationInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public GitHubAppConfigurationInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync(nameof(GitHubAppConfigurationInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        // The lookup uses a literal id. If it differs from the id a new GitHubAppConfiguration
        // carries, the load would miss on every start and each start would try another insert.
        var config = await transaction.LoadAsync<GitHubAppConfiguration>("github-app-instance-registration", cancellationToken);
        // An existing record leaves without committing, so stored settings are never reset.
        if (config != null)
        {
            return;
        }

        logger.Information("Creating default GitHub app configuration settings");

        config = new GitHubAppConfiguration();
        await transaction.InsertAsync(config, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
