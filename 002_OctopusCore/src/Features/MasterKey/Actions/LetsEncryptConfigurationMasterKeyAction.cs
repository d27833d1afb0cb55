/*
 * Master key action for the singleton Let's Encrypt configuration, found through
 * LetsEncryptConfiguration.SingletonId.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.LetsEncrypt;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class LetsEncryptConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<LetsEncryptConfiguration>
{
    public LetsEncryptConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override string SingletonId => LetsEncryptConfiguration.SingletonId;

    protected override bool ShouldHandle(LetsEncryptConfiguration config)
        => !string.IsNullOrWhiteSpace(config.AccountKeyPem?.Value);
}
