/*
 * Handles the single SMTP configuration through the configuration base action, which locates it by
 * SmtpConfiguration.SingletonId.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.SmtpCredentials;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class SmtpConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<SmtpConfiguration>
{
    public SmtpConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override string SingletonId => SmtpConfiguration.SingletonId;
    protected override bool ShouldHandle(SmtpConfiguration config)
    {
        // Only username/password credentials with a non-blank password qualify. Null credentials
        // and any other credential type are skipped.
        return config.Credentials is UsernamePasswordSmtpCredentialDetails credentials && !string.IsNullOrWhiteSpace(credentials.Password?.Value);
    }
}
