/*
 * Validates a subscription's name, type and event notification settings. The webhook URI's format
 * and the timeout are checked only when a URI is given, and at least one email team or a webhook
 * must be set.
 */
using System;
using FluentValidation;
using Octopus.Core.Model.Subscriptions;

namespace Octopus.Core.Validation;

public class SubscriptionValidator : AbstractValidator<Subscription>, IDocumentValidator<Subscription>
{
    public SubscriptionValidator()
    {
        RuleFor(p => p.Name).MustBeAValidName(200);

        RuleFor(p => p.Type).NotNull();
        RuleFor(p => p.EventNotificationSubscription.WebhookURI)
            .MustBeAValidUri()
            .When(p => !string.IsNullOrWhiteSpace(p.EventNotificationSubscription.WebhookURI));

        // This fails only when there are no email teams and no webhook URI, so either option alone
        // is enough.
        RuleFor(p => p.EventNotificationSubscription.EmailTeams)
            .NotEmpty()
            .When(p => p.EventNotificationSubscription.EmailTeams.Count == 0 && string.IsNullOrWhiteSpace(p.EventNotificationSubscription.WebhookURI))
            .WithMessage("Please specify at least one of the notification options: email and/or webhook to send notifications to.");

        // This accepts a timeout above zero up to and including 60 seconds. The custom message
        // belongs only to the upper-bound check, so a zero timeout gets the library's default
        // message.
        RuleFor(p => p.EventNotificationSubscription.WebhookTimeout)
            .GreaterThan(TimeSpan.Zero)
            .LessThanOrEqualTo(TimeSpan.FromSeconds(60))
            .WithMessage("The web hook timeout must be between 0 and 60 seconds.")
            .When(p => !string.IsNullOrWhiteSpace(p.EventNotificationSubscription.WebhookURI));
    }
}
