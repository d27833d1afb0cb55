/*
 * Applies a client's changes to one configuration section. The provider is located by id, update
 * rights are checked for that setting, the provider applies the resource, and its resource is read
 * back for the response. When the section is the retention policies one, a domain event carrying
 * the current retention policy configuration is published after the change.
 */
using System.Linq;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Configuration.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration;

class ModifyConfigurationSectionValuesCommandHandler(
    IEnumerable<IConfigurationSettingsProvider> providers,
    IAccessChecker<ConfigurationSetting>        accessChecker,
    IDomainEventBroker                          domainEventBroker,
    IRetentionPoliciesConfigurationStore        retentionPoliciesConfigurationStore)
    : IHandleCommand<ModifyConfigurationSectionValuesCommand, ModifyConfigurationSectionValuesResponse>
{
    public async Task<ModifyConfigurationSectionValuesResponse> Handle(ModifyConfigurationSectionValuesCommand command, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var id = command.Id;

        var config = providers.SingleOrDefault(c => string.Equals(c.Id, id.Value, StringComparison.OrdinalIgnoreCase)) ??
                     throw new DomainException($"Could not find a configuration set matching id {id}.");

        // This check runs before ModifyFromResource, so a denied caller leaves the section
        // untouched.
        accessChecker.AssertCanUpdate(new ConfigurationSetting(config));

        await config.ModifyFromResource(command.Resource, cancellationToken);

        // Read after the change, so the response shows what the provider now holds.
        var result = config.GetResource();

        // This is an exact, case-sensitive comparison, whereas the lookup above ignores case.
        if (id.Value == RetentionPoliciesConfigurationStore.SingletonId)
        {
            // Both casts must succeed or this line throws. It is reached only after the section
            // has already been modified.
            var retentionPolicyConfig = (RetentionPoliciesConfiguration)((IConfigurationDocumentStore)retentionPoliciesConfigurationStore).GetConfiguration();
            await domainEventBroker.Publish(new RetentionPolicyCronExpressionChangedDomainEvent(retentionPolicyConfig), cancellationToken);
        }

        return new ModifyConfigurationSectionValuesResponse(result);
    }
}
