/*
 * Builds a deep link into the server's audit screen that repeats a subscription's event filter
 * over a time window, and wraps that link in HTML for notification emails. AuditUriForSubscription
 * turns each filter list into repeated query parameters and adds the window bounds.
 * AuditUriLinkHtmlForSubscription calls it and, when no link can be formed, returns an explanatory
 * paragraph instead.
 */
using System;
using System.Collections.Specialized;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.EventNotifications
{
    public static class AuditUriHelper
    {
        public static string AuditUriForSubscription(Subscription subscription, DateTimeOffset startDate, DateTimeOffset endDate, ServerConfiguration serverConfiguration)
        {
            // An absolute link needs the server address, so a blank ServerUri returns null and the
            // HTML helper below uses its fallback text.
            if (string.IsNullOrWhiteSpace(serverConfiguration.ServerUri))
                return null;

            // Empty filter lists add nothing, so "from" and "to" are the only parameters present
            // in every link.
            var parameters = new NameValueCollection();

            foreach (var user in subscription.EventNotificationSubscription.Filter.Users)
                parameters.Add("users", user);

            foreach (var project in subscription.EventNotificationSubscription.Filter.Projects)
                parameters.Add("projects", project);

            foreach (var environment in subscription.EventNotificationSubscription.Filter.Environments)
                parameters.Add("environments", environment);

            // The query key here is "triggerGroups", which differs from the filter property name
            // EventGroups.
            foreach (var eventGroup in subscription.EventNotificationSubscription.Filter.EventGroups)
                parameters.Add("triggerGroups", eventGroup);

            foreach (var eventCategory in subscription.EventNotificationSubscription.Filter.EventCategories)
                parameters.Add("eventCategories", eventCategory);

            foreach (var tenants in subscription.EventNotificationSubscription.Filter.Tenants)
                parameters.Add("tenants", tenants);

            foreach (var tags in subscription.EventNotificationSubscription.Filter.Tags)
                parameters.Add("tags", tags);

            foreach (var documentTypes in subscription.EventNotificationSubscription.Filter.DocumentTypes)
                parameters.Add("documentTypes", documentTypes);

            // The offset ends the timestamp, for example 2020-01-02T03:04:05.000+10:00.
            const string dateFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";

            // Each bound is formatted with its own offset, so the link names the exact instants
            // passed in whatever the server's local zone.
            parameters.Add("from", startDate.ToString(dateFormat));
            parameters.Add("to", endDate.ToString(dateFormat));

            var query = parameters.ConstructAngularFriendlyQueryString();

            // The query follows "#", so it sits in the URL fragment and is read by the client-side
            // route rather than sent in the HTTP request.
            return $"{serverConfiguration.ServerUri}/#/configuration/audit?{query}";
        }

        public static string AuditUriLinkHtmlForSubscription(Subscription subscription, DateTimeOffset startDate, DateTimeOffset endDate,
            ServerConfiguration serverConfiguration)
        {
            // The link spans the caller's start and end dates, not only the events listed in the
            // email.
            var uri = AuditUriForSubscription(subscription, startDate, endDate, serverConfiguration);

            if (uri != null)
                return $"<a href=\"{uri}\">More information</a>";

            // Without a server address this returns a paragraph about enabling the feature in
            // place of the link.
            return
                "<p>This email can include a deep-link to your Octopus audit screen. To enable this feature, please read the <a href=\"http://g.elvitia.com/Subscriptions\">Octopus Subscriptions</a> documentation.</p>";
        }
    }
}
