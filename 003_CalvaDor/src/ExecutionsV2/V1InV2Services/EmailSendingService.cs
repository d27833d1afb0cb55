/*
 * Sends an email for a task step. It loads the singleton SMTP configuration in its own unit of
 * work and fails with a controlled error when none is configured. It then builds To, Cc and Bcc
 * lists from typed addresses plus the email addresses of members of the named teams. Each list is
 * de-duplicated ignoring case, logged to the task log and joined with commas. The lists go into a
 * MailMessage with the subject, body, format and an optional priority, and the SMTP client sends
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Smtp;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Util.SmtpClient;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions.HostServices.Users;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Shared;
using JetBrains.Annotations;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Teams;
using Serilog;

namespace CalvaDor.ExecutionsV2.V1InV2Services;

public class EmailSendingService : IEmailSendingService
{
    readonly ILogger logger;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ISmtpClient client;
    readonly ITeamMembershipProvider teamMembershipProvider;
    readonly ITaskContext taskContext;
    readonly ITaskLogFactory taskLogFactory;

    public EmailSendingService(
        ILogger logger,
        IUnitOfWorkExecutor unitOfWorkExecutor, 
        ISmtpClient client,
        ITeamMembershipProvider teamMembershipProvider,
        ITaskContext taskContext,
        ITaskLogFactory taskLogFactory)
    {
        this.logger = logger;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.client = client;
        this.teamMembershipProvider = teamMembershipProvider;
        this.taskContext = taskContext;
        this.taskLogFactory = taskLogFactory;
    }

    public async Task SendEmail(EmailCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var config = await GetConfiguration(cancellationToken);

        // The null check runs first so IsConfigured is never called on a missing record.
        if (config == null || !config.IsConfigured())
            throw new ControlledFailureException(
                "Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

        var allTo = await GetEmailAddresses(command.ToAddresses, command.ToTeamIds, cancellationToken);
        var allCc = await GetEmailAddresses(command.CcAddresses, command.CcTeamIds, cancellationToken);
        var allBc = await GetEmailAddresses(command.BccAddresses, command.BccTeamIds, cancellationToken);

        var distinctAddressesTo = string.Join(",", allTo.Distinct(StringComparer.OrdinalIgnoreCase));
        var distinctAddressesCc = string.Join(",", allCc.Distinct(StringComparer.OrdinalIgnoreCase));
        var distinctAddressesBcc = string.Join(",", allBc.Distinct(StringComparer.OrdinalIgnoreCase));

        taskLog.Verbose("Email parameters:");
        taskLog.Verbose("Subject: " + command.Subject);
        taskLog.Verbose("To: " + distinctAddressesTo);
        taskLog.Verbose("Cc: " + distinctAddressesCc);
        taskLog.Verbose("Bcc: " + distinctAddressesBcc);

        var mail = new MailMessage
        {
            Subject = command.Subject,
            Body = command.Body,
            IsBodyHtml = command.IsBodyHtml
        };
        // Without a configured sender the From field stays unset.
        if (!string.IsNullOrWhiteSpace(config.SendEmailFrom))
        {
            mail.From = new MailAddress(config.SendEmailFrom);
        }
        // To, Cc and Bcc are each added only when non-empty, since
        // MailAddressCollection.Add rejects an empty string.
        if (!string.IsNullOrEmpty(distinctAddressesTo))
            mail.To.Add(distinctAddressesTo);
        if (!string.IsNullOrEmpty(distinctAddressesCc))
            mail.CC.Add(distinctAddressesCc);
        if (!string.IsNullOrEmpty(distinctAddressesBcc))
            mail.Bcc.Add(distinctAddressesBcc);

        var mailPriority = command.Priority;
        // A blank priority leaves the message default. Otherwise the name is matched ignoring
        // case, so "high" gives High, while an unknown name such as "urgent" fails the step.
        if (!string.IsNullOrWhiteSpace(mailPriority))
        {
            if (Enum.TryParse(mailPriority, true, out MailPriority priority))
            {
                mail.Priority = priority;
            }
            else
            {
                throw new ControlledFailureException(
                    $"The email priority of '{mailPriority}' is not valid. Valid values are 'Low', 'Normal' and 'High'.");
            }
        }

        taskLog.Verbose("Sending email message...");

        try
        {
            // The send is cancelled by the task context's token, not by the method's parameter.
            await client.Send(config, mail, taskContext.CancellationToken);
        }
        catch (Exception e)
        {
            // Ignore the exception if we receive a cancellation request
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            logger.Error(e, "Failed to send email");
            throw;
        }
        
        taskLog.Info("Email sent!");
    }

    /// <summary>
    /// Typed addresses come first and team members' addresses after them, so the later
    /// de-duplication keeps the typed spelling.
    /// </summary>
    async Task<IEnumerable<string>> GetEmailAddresses(string addresses, string teamIds, CancellationToken cancellationToken)
    {
        var addressesFromTeams = await GetEmailAddressesForTeamIdsCsv(teamIds, cancellationToken);
        var addressesFromDirectInput = new List<string>();

        if(!string.IsNullOrWhiteSpace(addresses))
            addressesFromDirectInput.AddRange(ParseAddressesFromUserInput(addresses));

        if(!string.IsNullOrWhiteSpace(addressesFromTeams))
            addressesFromDirectInput.AddRange(addressesFromTeams.Split(','));

        return addressesFromDirectInput;
    }

    static IEnumerable<string> ParseAddressesFromUserInput(string addresses)
    {
        return addresses
            .Replace(';', ',')
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>
    /// Loads the SMTP record by its fixed singleton id inside a unit of work; SendEmail treats a
    /// null result as unconfigured.
    /// </summary>
    async Task<SmtpConfiguration> GetConfiguration(CancellationToken cancellationToken)
    {
        var result = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, SmtpConfiguration>(
            async (queryExecutor, ct) => await queryExecutor.LoadAsync<SmtpConfiguration>(SmtpConfiguration.SingletonId, ct), 
            cancellationToken, nameof(GetConfiguration));

        return result;
    }

    async Task<string> GetEmailAddressesForTeamIdsCsv(string teamIdsCsv, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(teamIdsCsv))
        {
            return string.Empty;
        }
        
        // Ids that do not convert to a team id are dropped. If none remain, no membership lookup
        // is made and an empty string is returned.
        var teamIds = teamIdsCsv.Split(',').Select(x => x.ToTeamId()).WhereNotNull().ToReferenceCollection();

        if (!teamIds.Any())
            return string.Empty;

        var usersInTeams = await teamMembershipProvider.ExpandUsersForTeams(teamIds, cancellationToken);
            
        // Members without an email address are skipped; the rest are joined with commas, and
        // GetEmailAddresses splits them again.
        var addressesFromTeams = usersInTeams
            .Where(u => !string.IsNullOrWhiteSpace(u.EmailAddress))
            .Select(u => u.EmailAddress)
            .ToList();
            
        return string.Join(",", addressesFromTeams);
    }
}
