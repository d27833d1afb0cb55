/*
 * Sends a subscription's event digest by email, one message per member of the subscribed teams.
 * ProcessEmailNotifications loads the SMTP settings, expands the teams into users and narrows the
 * events to those each user's principal may view. It hands each user's list to CreateEmailMessage,
 * which renders an HTML table and appends the audit link from AuditUriHelper. Dates are formatted
 * in the subscription's chosen time zone when one is set. Failures are written to the task log as
 * a warning and are not thrown to the caller.
 */
using System.Globalization;
using System.Net.Mail;
using Octopus.Core.Features.Events;
using Octopus.Core.Features.Subscriptions;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Util.SmtpClient;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Shared;
using Octopus.Shared.Links;
using Serilog;
using TimeZoneConverter;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public class EmailNotificationProcessor : IEmailNotificationProcessor
{
    /// <summary>
    /// Upper bound on the rows rendered in one email. With 130 visible events, the table shows the
    /// first 100 and a closing row says it was truncated.
    /// </summary>
    const int EventDigestLimit = 100;

    /// <summary>
    /// Translates the subscription's priority into the System.Net.Mail one. A value outside these
    /// three keys makes the indexer in CreateEmailMessage throw KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<EmailPriority, MailPriority> MailPriorityMap = new() { { EmailPriority.Low, MailPriority.Low }, { EmailPriority.Normal, MailPriority.Normal }, { EmailPriority.High, MailPriority.High } };

    readonly ILogger logger;
    readonly NotificationEventsFilter eventsFilter;
    readonly Octopus.Extensibility.Actions.HostServices.Users.ITeamMembershipProvider teamMembershipProvider;
    readonly IOctopusPrincipalLoader principalLoader;
    readonly ISmtpClient smtpClient;

    public EmailNotificationProcessor(
        ILogger logger,
        IOctopusPrincipalLoader principalLoader,
        ISmtpClient smtpClient,
        NotificationEventsFilter eventsFilter,
        Octopus.Extensibility.Actions.HostServices.Users.ITeamMembershipProvider teamMembershipProvider
    )
    {
        this.logger = logger;
        this.principalLoader = principalLoader;
        this.smtpClient = smtpClient;
        this.eventsFilter = eventsFilter;
        this.teamMembershipProvider = teamMembershipProvider;
    }

    /// <summary>
    /// The outer try turns every exception into a warning in the task log, so the caller sees
    /// normal completion and goes on to record the digest window as processed. This covers the
    /// unconfigured-SMTP failure and a cancellation thrown inside the loop.
    /// </summary>
    public async Task ProcessEmailNotifications(
        ITaskLog taskLog,
        IOctopusQueryExecutor queryExecutor,
        Subscription subscription,
        List<Event> events,
        DateTimeOffset lastProcessed,
        DateTimeOffset processingDate,
        ServerConfiguration serverConfiguration,
        CancellationToken cancellationToken)
    {
        try
        {
            // SMTP is checked before the team list, so a missing configuration is reported even
            // for a subscription with no email teams.
            var smtpConfig = GetSmtpConfiguration(queryExecutor);

            if (!smtpConfig.IsConfigured())
            {
                throw new ControlledFailureException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");
            }

            // No teams means no recipients. Returning here also skips the summary log line.
            if (!subscription.EventNotificationSubscription.EmailTeams.Any())
            {
                return;
            }

            var numberOfEmailsSent = 0;
            // Each user is handled separately because both the address and the visible events
            // differ per user.
            var users = await teamMembershipProvider.ExpandUsersForTeams(subscription.EventNotificationSubscription.EmailTeams.Select(x => x.ToTeamId()), cancellationToken);

            foreach (var user in users)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(user.EmailAddress))
                {
                    WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, $"Unable to email '{user.DisplayName}' because they do not have an email address set.");
                    continue;
                }

                // A principal is loaded for each user, and the full event list is filtered by what
                // that principal may view. Each email therefore carries only events that pass that
                // user's view check, and a user who may view none gets no email.
                var eventsForUser = await FilterEvents(events, user, queryExecutor, cancellationToken);
                if (!eventsForUser.Any())
                {
                    continue;
                }

                var mailMessage = CreateEmailMessage(
                    taskLog,
                    smtpConfig,
                    $"Octopus subscription: {subscription.Name}",
                    user,
                    eventsForUser,
                    subscription,
                    lastProcessed,
                    processingDate,
                    serverConfiguration);

                WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, "Sending notification email message...");

                // A send failure other than cancellation is logged and rethrown to the outer
                // catch, which ends the loop, so users later in the list get no email in this run.
                // If cancellation was requested, the failure is swallowed and the method returns
                // without the summary line.
                try
                {
                    await smtpClient.Send(smtpConfig, mailMessage, cancellationToken);
                }
                catch (Exception ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    logger.Error(ex, $"Failed to send email");
                    throw;
                }

                WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, "Notification email sent!");
                numberOfEmailsSent++;
            }

            // The plural follows the count: 1 gives "sent 1 email", while 0 or 2 give "emails".
            WriteLogToTaskLogContext(taskLog, LogCategory.Info, $"Successfully processed email notifications - sent {numberOfEmailsSent} email{(numberOfEmailsSent == 1 ? "" : "s")}.");
        }
        catch (Exception ex)
        {
            WriteLogToTaskLogContext(taskLog, LogCategory.Warning, "Failure while attempting to send emails.", ex);
        }
    }

    SmtpConfiguration GetSmtpConfiguration(IOctopusQueryExecutor queryExecutor) =>
        queryExecutor.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);

    /// <summary>
    /// Builds a principal for the recipient with no authentication source, so the later view checks
    /// are evaluated for that user.
    /// </summary>
    async Task<IOctopusPrincipalInternal> LoadPrincipalForUser(IUser user, CancellationToken cancellationToken) =>
        await principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None("Subscription processing for user"), cancellationToken);

    async Task<List<Event>> FilterEvents(List<Event> events, IUser user, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
    {
        var principal = await LoadPrincipalForUser(user, cancellationToken);
        return eventsFilter.ApplyBasedOnPrincipal(events, principal, queryExecutor);
    }

    /// <summary>
    /// Assembles the HTML body, then a MailMessage addressed to the single user. The time zone id
    /// is resolved through TimeZoneConverter, which accepts Windows or IANA ids. An id it cannot
    /// resolve throws, and that surfaces as the warning in ProcessEmailNotifications.
    /// </summary>
    MailMessage CreateEmailMessage(
        ITaskLog taskLog,
        SmtpConfiguration smtp,
        string subject,
        IUser user,
        List<Event> latestEvents,
        Subscription subscription,
        DateTimeOffset lastProcessed,
        DateTimeOffset processingDate,
        ServerConfiguration serverConfiguration)
    {
        var eventTimeZoneId = subscription.EventNotificationSubscription.EmailShowDatesInTimeZoneId;
        var eventTimeZone = !string.IsNullOrEmpty(eventTimeZoneId) ? TZConvert.GetTimeZoneInfo(eventTimeZoneId) : null;
        var messageBuilder = new System.Text.StringBuilder();

        messageBuilder.Append("""
                              <!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Transitional//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd">
                              <html xmlns="http://www.w3.org/1999/xhtml">
                                  <head>
                                      <meta http-equiv="Content-Type" content="text/html; charset=UTF-8" />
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
                                  <body>
                                  <!--[if mso]>
                                  <style type="text/css">
                                  body, table, td, p {font-family: Helvetica, Arial, sans-serif !important;}
                                  </style>
                                  <![endif]-->

                              """);
        messageBuilder.Append("<div>\n");
        messageBuilder.Append("<div class=\"octopus-styles\">\n");
        // The display name, event username and message are HTML-encoded because they come from
        // stored data and are placed inside markup.
        messageBuilder.Append($"<p>Hi {System.Net.WebUtility.HtmlEncode(user.DisplayName)},</p>\n");

        // The "since" date is lastProcessed, the start of the digest window chosen by the caller.
        var formattedLastProcessedDate = GetDateFormattedForHumans(lastProcessed, eventTimeZone);
        messageBuilder.Append($"<p>The following events have occurred since {formattedLastProcessedDate}:</p>\n");
        messageBuilder.Append("<table border=\"0\" cellpadding=\"6\" cellspacing=\"0\" width=\"800\" width=\"800\" id=\"emailContainer\" class=\"table-bordered\">\n");

        messageBuilder.Append(" <tr>\n");
        messageBuilder.Append("  <td class=\"table-row-header\">When</td>\n");
        messageBuilder.Append("  <td class=\"table-row-header\">Who</td>\n");
        messageBuilder.Append("  <td class=\"table-row-header\">What</td>\n");
        messageBuilder.Append(" </tr>\n");

        // i counts rendered rows, so even-indexed rows (first, third, and so on) get the shaded
        // class.
        var i = 0;
        foreach (var octopusEvent in latestEvents.Take(EventDigestLimit))
        {
            messageBuilder.Append(" <tr" + (i % 2 == 0 ? " class=\"table-row-alternating\"" : "") + " >\n");
            var occurred = GetDateFormattedForHumans(octopusEvent.Occurred, eventTimeZone);
            messageBuilder.Append($"  <td>{occurred}</td>\n");
            messageBuilder.Append($"  <td>{System.Net.WebUtility.HtmlEncode(octopusEvent.Username)}</td>\n");
            messageBuilder.Append($"  <td>{System.Net.WebUtility.HtmlEncode(octopusEvent.Message)}</td>\n");
            messageBuilder.Append(" </tr>\n");
            i++;
        }

        // Compares the full count, not the rendered count, so the note appears only when events
        // were actually cut.
        if (latestEvents.Count > EventDigestLimit)
            messageBuilder.Append($" <tr><td colspan=\"3\">Truncated to top {EventDigestLimit} events. Please see the Octopus Audit screen for full details.</td></tr>\n");

        messageBuilder.Append("</table>\n");

        // The note appears only when a zone was configured. Without one, dates keep each value's
        // own offset and no note is shown.
        if (eventTimeZone != null)
        {
            messageBuilder.Append($"<p>Event dates are displayed in the {eventTimeZone.DisplayName} timezone.</p>");
        }

        // The link covers lastProcessed to processingDate, the same window as this digest, and
        // carries the subscription's filter.
        var auditUriAsLinkHtml = AuditUriHelper.AuditUriLinkHtmlForSubscription(subscription, lastProcessed, processingDate, serverConfiguration);
        if (auditUriAsLinkHtml is not null)
        {            
            messageBuilder.Append($"<p>{auditUriAsLinkHtml}</p>\n");
        }

        // The footer links to the server only when its URI is set, matching the rule for the audit
        // link.
        messageBuilder.Append(!string.IsNullOrWhiteSpace(serverConfiguration.ServerUri)
            ? $"<p>This is an automated message from <a href=\"{serverConfiguration.ServerUri}\">Octopus Deploy</a>. Please do not reply.</p>\n"
            : "<p>This is an automated message from Octopus Deploy. Please do not reply.</p>\n");
        messageBuilder.Append("</div>\n");
        messageBuilder.Append("</div>\n");
        messageBuilder.Append("</body>\n");
        messageBuilder.Append("</html>\n");

        var body = messageBuilder.ToString();
        var to = user.EmailAddress;

        WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, "Email parameters:");
        WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, $"Subject: {subject}");
        WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, $"To: {to}");

        // MailAddress parses SendEmailFrom and throws on a malformed address.
        return new MailMessage
        {
            From = new MailAddress(smtp.SendEmailFrom),
            Subject = subject,
            Body = body,
            IsBodyHtml = true,
            Priority = MailPriorityMap[subscription.EventNotificationSubscription.EmailPriority],
            To = { to }
        };
    }

    /// <summary>
    /// Uses the invariant culture with the format d MMM yyyy h:mmtt. For example, 2024-03-05T04:07Z
    /// shown in a +10:00 zone becomes "5 Mar 2024 2:07PM".
    /// </summary>
    static string GetDateFormattedForHumans(DateTimeOffset date, TimeZoneInfo? timezoneInfo) =>
        GetDateInFormat(date, timezoneInfo, "d MMM yyyy h:mmtt");

    /// <summary>
    /// With a zone, the instant is converted first, so the clock time shifts while the instant
    /// stays the same. Without one, the DateTimeOffset's own offset is used unchanged.
    /// </summary>
    static string GetDateInFormat(DateTimeOffset date, TimeZoneInfo? timezoneInfo, string dateFormat)
    {
        return timezoneInfo != null
            ? TimeZoneInfo.ConvertTime(date, timezoneInfo).ToString(dateFormat, CultureInfo.InvariantCulture)
            : date.ToString(dateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Passes the optional exception through so that warnings carry the failure's details.
    /// </summary>
    void WriteLogToTaskLogContext(ITaskLog taskLog, LogCategory category, string messageText, Exception ex = null) => taskLog.Write(category, ex, messageText);
}
