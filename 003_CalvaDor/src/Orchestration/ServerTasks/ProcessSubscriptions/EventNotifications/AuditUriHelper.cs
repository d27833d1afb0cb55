/*
 * Builds a deep link into the server's audit screen that reproduces a subscription's event filter
 * and a time window, and wraps it as an HTML anchor for notification emails. Each filter list is
 * written as repeated query keys and the window as from/to timestamps. The result is appended to
 * the configured server URI. With no server URI there is no link, and the HTML helper puts a
 * paragraph pointing to documentation in its place.
 */
using System.Collections.Specialized;
using Octopus.Core.Features.Subscriptions;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public static class AuditUriHelper
{
    /// <summary>
    /// Returns null when the server URI is blank or whitespace, because an absolute link cannot be
    /// formed. Otherwise the URI is the server URI, the space id and the encoded query.
    /// </summary>
    public static string? AuditUriForSubscription(Subscription subscription, DateTimeOffset startDate, DateTimeOffset endDate, ServerConfiguration serverConfiguration)
    {
        if (string.IsNullOrWhiteSpace(serverConfiguration.ServerUri))
            return null;

        // NameValueCollection keeps every value added under a repeated key, so a filter with two
        // projects contributes two "projects" entries rather than one overwriting the other. Empty
        // filter lists add nothing.
        var nameValueCollection = new NameValueCollection();
        foreach (var userId in subscription.EventNotificationSubscription.Filter.Users)
            nameValueCollection.Add("users", userId);

        foreach (var projectId in subscription.EventNotificationSubscription.Filter.Projects)
            nameValueCollection.Add("projects", projectId);

        foreach (var projectGroupId in subscription.EventNotificationSubscription.Filter.ProjectGroups)
            nameValueCollection.Add("projectGroups", projectGroupId);

        foreach (var environmentId in subscription.EventNotificationSubscription.Filter.Environments)
            nameValueCollection.Add("environments", environmentId);

        foreach (var triggerGroup in subscription.EventNotificationSubscription.Filter.EventGroups)
            nameValueCollection.Add("triggerGroups", triggerGroup);

        foreach (var eventGroup in subscription.EventNotificationSubscription.Filter.EventCategories)
            nameValueCollection.Add("eventCategories", eventGroup);

        foreach (var tenant in subscription.EventNotificationSubscription.Filter.Tenants)
            nameValueCollection.Add("tenants", tenant);

        foreach (var tag in subscription.EventNotificationSubscription.Filter.Tags)
            nameValueCollection.Add("tags", tag);

        foreach (var documentType in subscription.EventNotificationSubscription.Filter.DocumentTypes)
            nameValueCollection.Add("documentTypes", documentType);

        // The offset is kept in the string so the audit screen reads the same instants the digest
        // covered, e.g. "2024-03-05T14:07:09.000+10:00".
        const string dateTimeFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";
        // The from/to values are the window the caller passes in, so the audit screen shows the
        // same span the notification covered.
        nameValueCollection.Add("from", startDate.ToString(dateTimeFormat));
        nameValueCollection.Add("to", endDate.ToString(dateTimeFormat));

        // ConstructAngularFriendlyQueryString decides how the repeated keys are rendered as a
        // string; this method only fills the collection.
        var queryParams = nameValueCollection.ConstructAngularFriendlyQueryString();

        var auditUri = $"{serverConfiguration.ServerUri}/app#/{subscription.SpaceId}/configuration/audit?{queryParams}";
        return auditUri;
    }

    /// <summary>
    /// Never returns null: when there is no audit URI, it returns an explanatory paragraph in place
    /// of an anchor.
    /// </summary>
    public static string? AuditUriLinkHtmlForSubscription(Subscription subscription, DateTimeOffset startDate, DateTimeOffset endDate, ServerConfiguration serverConfiguration) =>
        AuditUriForSubscription(subscription, startDate, endDate, serverConfiguration) is { } auditUri 
            ? $"<a href=\"{auditUri}\">More information</a>" 
            : $"<p>This email can include a deep-link to your Octopus audit screen. To enable this feature, please read the <a href=\"{Octopus.Shared.Links.OctoLink.Create("Subscriptions")}\">Octopus Subscriptions</a> documentation.</p>";
}
