/*
 * Sends one HTML digest email per team member for a batch of subscription events, limiting each
 * digest to the events that member may view. ProcessEmailNotifications loads the SMTP settings and
 * expands the subscription's teams into users. For each user it filters the events through
 * NotificationEventsFilter, builds the message in CreateEmailMessage and sends it through the SMTP
 * client, logging each step into the task's log context. Any exception, including the one for
 * missing SMTP settings, is caught and written as an error log entry rather than rethrown. Digest
 * dates use the subscription's chosen time zone when one is set, and otherwise each date's own
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Util.SmtpClient;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions.HostServices.Users;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using TimeZoneConverter;

namespace CalvaDor.Schedules.EventNotifications
{
    public class EmailNotificationProcessor : IEmailNotificationProcessor
    {
        /// <summary>
        /// Caps the rows rendered in one email: with 150 filtered events the first 100 become rows
        /// and a truncation note replaces the rest.
        /// </summary>
        private const int EventDigestLimit = 100;
        private readonly ILogWithContext log;
        private readonly IOctopusPrincipalLoader principalLoader;
        private readonly ISmtpClient smtpClient;
        private readonly NotificationEventsFilter eventsFilter;
        private readonly ITeamMembershipProvider teamMembershipProvider;

        public EmailNotificationProcessor(
            ILogWithContext log,
            IOctopusPrincipalLoader principalLoader,
            ISmtpClient smtpClient,
            NotificationEventsFilter eventsFilter,
            ITeamMembershipProvider teamMembershipProvider)
        {
            this.log = log;
            this.principalLoader = principalLoader;
            this.smtpClient = smtpClient;
            this.eventsFilter = eventsFilter;
            this.teamMembershipProvider = teamMembershipProvider;
        }

        /// <summary>
        /// The caller's transaction is used both to load SMTP settings and to run permission
        /// checks; this method never commits it.
        /// </summary>
        public void ProcessEmailNotifications(
            LogContext logContext,
            ITaskContext taskContext,
            IOctopusRelationalTransaction transaction,
            Subscription subscription,
            List<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration)
        {
            try
            {
                var smtpConfiguration = GetSmtpConfiguration(transaction);
                
                // The exception thrown here is caught by the handler at the end of this method, so
                // unconfigured SMTP ends as an error log entry and nothing is sent.
                if (!smtpConfiguration.IsConfigured())
                    throw new ControlledFailureException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

                // With no teams there is nobody to email, and the method returns without writing
                // the success summary.
                if (!subscription.EventNotificationSubscription.EmailTeams.Any())
                    return;

                var emailsSent = 0;
                
                foreach (var user in teamMembershipProvider.ExpandUsersForTeams(subscription.EventNotificationSubscription.EmailTeams))
                {
                    // Checked once per user, so a cancelled task stops before the next email
                    // instead of after all of them; emails already sent stay sent.
                    taskContext.EnsureNotCanceled();

                    // Users without an address are logged and skipped, and they do not count
                    // toward emailsSent.
                    if (string.IsNullOrWhiteSpace(user.EmailAddress))
                    {
                        WriteLogToTaskLogContext(logContext, LogCategory.Info, $"Unable to email '{user.DisplayName}' because they do not have an email address set.");
                        continue;
                    }

                    // Filtering is done per user because permissions differ: two members of one
                    // team can get different digests, or none if they can view nothing.
                    var userFilteredEvents = FilterEvents(events, user, transaction);

                    if (userFilteredEvents.Count == 0)
                        continue;

                    var message = CreateEmailMessage(logContext, smtpConfiguration, "Octopus subscription: " + subscription.Name, user, userFilteredEvents, subscription, lastProcessed, processingDate, serverConfiguration);
                    
                    WriteLogToTaskLogContext(logContext, LogCategory.Info, "Sending notification email message...");

                    // The task's cancellation token is passed on, so a send in progress can also
                    // be abandoned.
                    smtpClient.Send(smtpConfiguration, message, taskContext.CancellationToken);

                    WriteLogToTaskLogContext(logContext, LogCategory.Info, "Notification email sent!");

                    emailsSent++;
                }

                // The suffix gives "sent 1 email" for one, and "sent 0 emails" or "sent 3 emails"
                // otherwise.
                WriteLogToTaskLogContext(logContext, LogCategory.Success, $"Successfully processed email notifications - sent {emailsSent} email{(emailsSent == 1 ? "" : "s")}.");
            }
            catch (Exception ex)
            {
                // An exception from any single user's send ends the loop here, so the remaining
                // users get no email in this run.
                WriteLogToTaskLogContext(logContext, LogCategory.Error, "Failure while attempting to send emails.", ex);
            }
        }

        SmtpConfiguration GetSmtpConfiguration(Nevermore.IRelationalTransaction transaction)
        {
            // SMTP settings are a single stored record loaded by its fixed id.
            return transaction.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
        }

        private IOctopusPrincipalInternal LoadPrincipalForUser(IUser user)
        {
            // Builds a principal for the user without an actual sign-in, so event filtering
            // reflects that user's own permissions.
            return principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None("Subscription processing for user"));
        }

        private List<Event> FilterEvents(List<Event> events, IUser user, IOctopusQueryExecutor queryExecutor)
        {
            var principal = LoadPrincipalForUser(user);
            // The transaction is passed as the query executor, so the permission checks read
            // within the same transaction.
            return eventsFilter.ApplyBasedOnPrincipal(events, principal, queryExecutor);
        }

        /// <summary>
        /// Produces a complete XHTML message: greeting, a When/Who/What table of events, an
        /// optional time-zone note, an audit link or fallback paragraph, and a footer. Sender,
        /// recipient and priority come from the SMTP settings, the user and the subscription.
        /// </summary>
        private MailMessage CreateEmailMessage(
            LogContext logContext,
            SmtpConfiguration smtp,
            string subject,
            IUser user,
            List<Event> latestEvents,
            Subscription subscription,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration)
        {
            var showDatesInTimeZoneId = subscription.EventNotificationSubscription.EmailShowDatesInTimeZoneId;
            // A null or empty zone id leaves timeZoneInfo null, and dates then keep their stored
            // offset; TZConvert accepts both Windows and IANA zone ids.
            var timeZoneInfo = !string.IsNullOrEmpty(showDatesInTimeZoneId) ? TZConvert.GetTimeZoneInfo(showDatesInTimeZoneId) : null;

            var body = new StringBuilder();
            body.Append(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
<html xmlns=""http://www.w3.org/1999/xhtml"">
    <head>
        <meta http-equiv=""Content-Type"" content=""text/html; charset=UTF-8"" />
        <title></title>
        <style>
        .octopus-styles {
            font-family:'Segoe UI','Open Sans','Helvetica Neue',Helvetica,Arial,sans-serif;
            color:#333333;
        }
        .table-bordered, .table-bordered>tbody>tr>td, .table-bordered>tbody>tr>th, .table-bordered>tfoot>tr>td, .table-bordered>tfoot>tr>th, .table-bordered>thead>tr>td, .table-bordered>thead>tr>th {
            border: 1px solid #ddd;
        }
        .table-row-header {
            font-weight:bold;
        }
        .table-row-alternating {
            background-color: #f9f9f9;
        }
        </style>
    </head>
    <body>");

            body.Append("<div>\n");
            body.Append("<div class=\"octopus-styles\">\n");
            // The display name, usernames and event messages are user data inserted into markup,
            // so each one is HTML-encoded.
            body.Append("<p>Hi " + WebUtility.HtmlEncode(user.DisplayName) + "!</p>\n");

            var lastProcessedString = GetDateFormattedForHumans(lastProcessed, timeZoneInfo);
            // lastProcessed is the window start chosen by the caller, which may be a fallback when
            // no digest has run before.
            body.Append("<p>The following events have occurred since " + lastProcessedString + ":</p>\n");
            body.Append(@"<table border=""0"" cellpadding=""6"" cellspacing=""0"" width=""800"" width=""800"" id=""emailContainer"" class=""table-bordered"">" + "\n");
            body.Append(@" <tr>" + "\n");
            body.Append(@"  <td class=""table-row-header"">When</td>" + "\n");
            body.Append(@"  <td class=""table-row-header"">Who</td>" + "\n");
            body.Append(@"  <td class=""table-row-header"">What</td>" + "\n");
            body.Append(@" </tr>" + "\n");

            var eventIndex = 0;

            // Take keeps the first 100 events in the order the caller supplied, so which events
            // appear depends on that order.
            foreach (var latestEvent in latestEvents.Take(EventDigestLimit))
            {
                // The shading class goes on even indexes, so the first, third and fifth rows
                // (indexes 0, 2 and 4) are shaded.
                body.Append(" <tr" + (eventIndex % 2 == 0 ? " class=\"table-row-alternating\"" : "") + " >\n");
                var occurred = GetDateFormattedForHumans(latestEvent.Occurred, timeZoneInfo);
                body.Append("  <td>" + occurred + "</td>\n");
                body.Append("  <td>" + WebUtility.HtmlEncode(latestEvent.Username) + "</td>\n");
                body.Append("  <td>" + WebUtility.HtmlEncode(latestEvent.Message) + "</td>\n");
                body.Append(" </tr>" + "\n");
                eventIndex++;
            }

            // The note appears only when the count is strictly above the limit; exactly 100 events
            // are all shown with no note.
            if (latestEvents.Count > EventDigestLimit)
            {
                body.Append($" <tr><td colspan=\"3\">Truncated to top {EventDigestLimit} events. Please see the Octopus Audit screen for full details.</td></tr>" + "\n");
            }

            body.Append("</table>\n");

            if (timeZoneInfo != null)
            {
                // Names the zone used so readers know the reference for the times in the table.
                body.Append("<p>Event dates are displayed in the " + timeZoneInfo.DisplayName + " timezone.</p>");
            }

            //We want to make sure to use the events from lastProcessed since we want to be able to deep link into any events that were not listed in the email
            var linkHtml = AuditUriHelper.AuditUriLinkHtmlForSubscription(subscription, lastProcessed, processingDate, serverConfiguration);

            if (linkHtml != null)
            {
                body.Append("<p>" + linkHtml + "</p>\n");
            }

            // The footer links to the server only when its address is set; otherwise it is plain
            // text.
            body.Append(
                !string.IsNullOrWhiteSpace(serverConfiguration.ServerUri)
                    ? "<p>This is an automated message from <a href=\"" + serverConfiguration.ServerUri + "\">Octopus Deploy</a>. Please do not reply.</p>\n"
                    : "<p>This is an automated message from Octopus Deploy. Please do not reply.</p>\n");

            body.Append("</div>\n");
            body.Append("</div>\n");
            body.Append("</body>\n");
            body.Append("</html>\n");

            var bodyHtml = body.ToString();
            
            var toAddress = user.EmailAddress;
            
            WriteLogToTaskLogContext(logContext, LogCategory.Info, $"Email parameters:");
            WriteLogToTaskLogContext(logContext, LogCategory.Info, $"Subject: {subject}");
            WriteLogToTaskLogContext(logContext, LogCategory.Info, $"To: {toAddress}");
            
            // The MailAddress constructor throws on a malformed sender address, and an
            // EmailPriority missing from MailPriorityMap throws a lookup error; either one reaches
            // the catch in ProcessEmailNotifications.
            return new MailMessage
            {
                From = new MailAddress(smtp.SendEmailFrom),
                Subject = subject,
                Body = bodyHtml,
                IsBodyHtml = true,
                Priority = MailPriorityMap[subscription.EventNotificationSubscription.EmailPriority],
                To = { toAddress }
            };
        }

        private static string GetDateFormattedForHumans(DateTimeOffset date, TimeZoneInfo timezoneInfo)
        {
            // Renders the day without a leading zero, an abbreviated month, a four-digit year and
            // a 12-hour time with no space before AM/PM, so 15:04 shows as "3:04PM".
            return GetDateInFormat(date, timezoneInfo, "d MMM yyyy h:mmtt");
        }

        private static string GetDateInFormat(DateTimeOffset date, TimeZoneInfo timezoneInfo, string dateFormat)
        {
            string dateToString;

            if (timezoneInfo != null)
            {
                // ConvertTime moves the instant into the chosen zone. The invariant culture keeps
                // month names and AM/PM in English whatever the server's culture.
                dateToString = TimeZoneInfo.ConvertTime(date, timezoneInfo).ToString(dateFormat, CultureInfo.InvariantCulture);
            }
            else
            {
                dateToString = date.ToString(dateFormat, CultureInfo.InvariantCulture);
            }

            return dateToString;
        }

        private void WriteLogToTaskLogContext(LogContext logContext, LogCategory category, string messageText, Exception ex = null)
        {
            // Each write opens a block for the task's log context, so the entry lands in that
            // task's log rather than the general log.
            using (log.WithinBlock(logContext))
            {
                log.Write(category, ex, messageText);
            }
        }

        /// <summary>
        /// Translates the subscription's three priority levels into System.Net.Mail priorities for
        /// the outgoing message.
        /// </summary>
        private static readonly Dictionary<EmailPriority, MailPriority> MailPriorityMap = new Dictionary<EmailPriority, MailPriority>
        {
            { EmailPriority.Low, MailPriority.Low },
            { EmailPriority.Normal, MailPriority.Normal },
            { EmailPriority.High, MailPriority.High },
        };
    }
}
