/*
 * Master key action for the singleton platform hub connection configuration. A configuration is
 * selected only when it stores a username and password Git credential with a non-blank password.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitCredentials;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class PlatformHubConnectionConfigurationMasterKeyAction
    : AbstractConfigurationMasterKeyAction<PlatformHubConnectionConfiguration>
{
    public PlatformHubConnectionConfigurationMasterKeyAction(
        IMasterKeyTransactionProvider transactionProvider,
        IRawEventStore eventStore,
        ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// The singleton id is the string literal here, not a constant read from the configuration
    /// type.
    /// </summary>
    protected override string SingletonId => "platformhubconnection";

    /// <summary>
    /// Null persistence settings, or any other credential type, fail the type pattern and give
    /// false. Password itself is read without a null check.
    /// </summary>
    protected override bool ShouldHandle(PlatformHubConnectionConfiguration config)
        => config.PersistenceSettings?.Credentials is UsernamePasswordGitRepositoryAccessCredential c
           && !string.IsNullOrWhiteSpace(c.Password.Value);
}
