/*
 * Tests that modifying a subscription clears a sensitive webhook header value when the inbound
 * SensitiveValue action is ClearExistingValue. The stored header value starts as a sensitive
 * PropertyValue. The store substitute hands back the same Subscription instance, so the assertion
 * reads the object the handler changed.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Subscriptions;
using Octopus.Core.Features.Subscriptions;
using Octopus.Core.Features.Subscriptions.MessageContracts;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Variables;

namespace Octopus.Tests.Core.Features;

public class ModifySubscriptionCommandHandlerTests
{
    [Fact]
    public async Task Clearing_a_sensitive_webhook_header_value_removes_the_stored_secret()
    {
        var space = new SpaceId("Spaces-1");
        var subscription = new Subscription(space, new SubscriptionId("Subscriptions-1"), "Hooks",
            new EventNotificationSubscription { WebhookURI = "https://example.com/hook", WebhookHeaderKey = "Authorization", WebhookHeaderValue = new PropertyValue("secret", true) });
        var store = Substitute.For<IDocumentStore<Subscription, string>>();
        store.GetAsync("Subscriptions-1", Arg.Any<CancellationToken>()).Returns(subscription);
        // The URI and header key match the stored ones, so the clear action on the header value is
        // the only change.
        var command = new ModifySubscriptionCommand(space, new SubscriptionId("Subscriptions-1"), "Hooks", new EventNotificationSubscriptionResource
        {
            WebhookURI = "https://example.com/hook",
            WebhookHeaderKey = "Authorization",
            WebhookHeaderValue = new PropertyValueResource(new SensitiveValue { HasValue = true, Action = SensitiveValue.InboundAction.ClearExistingValue })
        });

        await new ModifySubscriptionCommandHandler(store).Handle(command, CancellationToken.None);

        // The value must be null, not an empty PropertyValue: the secret is dropped and nothing
        // replaces it.
        Assert.Null(subscription.EventNotificationSubscription.WebhookHeaderValue);
    }
}
