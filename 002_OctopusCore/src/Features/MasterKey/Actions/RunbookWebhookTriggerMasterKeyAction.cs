/*
 * Handles runbook webhook triggers that have a Secret. A trigger qualifies as soon as Secret is
 * non-null, because its contents are not inspected, unlike the proxy password check.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.WebhookTriggers;
using CalvaDor.MessageContracts.Features.WebhookTriggers;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class RunbookWebhookTriggerMasterKeyAction : AbstractMasterKeyAction<RunbookWebhookTrigger, RunbookWebhookTriggerId>
{
    public RunbookWebhookTriggerMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(RunbookWebhookTrigger model)
    {
        return model.Secret is not null;
    }
}
