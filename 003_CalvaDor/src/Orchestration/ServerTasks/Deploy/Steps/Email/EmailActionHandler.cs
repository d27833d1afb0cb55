/*
 * Sends one email for an email step over SMTP. Execution first loads the singleton SMTP
 * configuration, then evaluates the command's variables, with or without a deployment target, and
 * builds a MailMessage. The message takes its subject, body, HTML flag and priority from those
 * variables. Its To, CC and BCC lists each merge literal addresses with the email addresses of
 * members of the listed teams. A missing SMTP configuration or an invalid priority fails the step
 * with a ControlledFailureException. A send failure is logged and rethrown, unless the caller's
 * token has been cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Smtp;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Util.SmtpClient;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions.HostServices.Users;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Shared;
using Octopus.Variables.Special;
using Octostache;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email
{
    /// <summary>
    /// Implements both handler interfaces: the server form hands off to the target form with a null
    /// target, so both share one code path.
    /// </summary>
    public class EmailActionHandler : IServerActionHandler, ITargetActionHandler
    {
        readonly ILogger logger;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly ISmtpClient client;
        readonly ITeamMembershipProvider teamMembershipProvider;
        /// <summary>
        /// Used only for its cancellation token, which the SMTP send observes.
        /// </summary>
        readonly ITaskContext taskContext;
        readonly TagTesterFactory tagTesterFactory;

        public EmailActionHandler(
            ILogger logger,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ISmtpClient client,
            ITeamMembershipProvider teamMembershipProvider,
            ITaskContext taskContext,
            TagTesterFactory tagTesterFactory)
        {
            this.logger = logger;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.client = client;
            this.teamMembershipProvider = teamMembershipProvider;
            this.taskContext = taskContext;
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// Passes null as the deployment target to the overload below, so variable evaluation
        /// receives no target.
        /// </summary>
        public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
#pragma warning disable CA2025
            await Execute(command, null, taskLog, cancellationToken);
#pragma warning restore CA2025
        }

        public async Task Execute(ActionCommand command, ExecutionsDeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Configuration is checked first, so an unconfigured server fails before any variables
            // are evaluated or team members are looked up.
            var config = await GetConfiguration(cancellationToken);
            if (!config.IsConfigured())
            {
                throw new ControlledFailureException(
                    "Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");
            }

            var variables = command.EvaluateVariables(tagTesterFactory, deploymentTarget);

            var message = await CreateMessage(variables, config.SendEmailFrom, taskLog, cancellationToken);

            taskLog.Verbose("Sending email message...");

            try
            {
                // The send observes the task context's token, while the catch below tests the
                // token passed to this method.
                await client.Send(config, message, taskContext.CancellationToken);
            }
            catch (Exception ex)
            {
                // If the caller's token is cancelled, the exception is swallowed and the method
                // returns without logging "Email sent!". Otherwise the failure goes to the server
                // log and is rethrown, which fails the step.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                logger.Error(ex, "Failed to send email");
                throw;
            }
            taskLog.Info("Email sent!");
        }

        internal async Task<MailMessage> CreateMessage(VariableDictionary variables, string sendEmailFrom, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var subject = variables.Get(SpecialVariables.Action.Email.Subject);

            // A variable missing from the body only produces a warning, and the body is still
            // used.
            var body = variables.Get(SpecialVariables.Action.Email.Body, out var missingVariableName);
            if (!string.IsNullOrEmpty(missingVariableName))
            {
                taskLog.Warn($"Could not replace variables in the email body: {missingVariableName}");

            }

            // HTML is off unless the flag variable turns it on.
            var isHtml = variables.GetFlag(SpecialVariables.Action.Email.IsHtml, false);

            var allTo = await GetEmailAddresses(variables, SpecialVariables.Action.Email.To, SpecialVariables.Action.Email.ToTeamIds, cancellationToken);
            var allCc = await GetEmailAddresses(variables, SpecialVariables.Action.Email.CC, SpecialVariables.Action.Email.CCTeamIds, cancellationToken);
            var allBcc = await GetEmailAddresses(variables, SpecialVariables.Action.Email.Bcc, SpecialVariables.Action.Email.BccTeamIds, cancellationToken);

            var to = string.Join(",", allTo.Distinct(StringComparer.OrdinalIgnoreCase));
            var cc = string.Join(",", allCc.Distinct(StringComparer.OrdinalIgnoreCase));
            var bcc = string.Join(",", allBcc.Distinct(StringComparer.OrdinalIgnoreCase));

            taskLog.Verbose("Email parameters:");
            taskLog.Verbose("Subject: " + subject);
            taskLog.Verbose("To: " + to);
            taskLog.Verbose("Cc: " + cc);
            taskLog.Verbose("Bcc: " + bcc);

            var message = new MailMessage
            {
                From = new MailAddress(sendEmailFrom),
                Subject = subject,
                Body = body,
                IsBodyHtml = isHtml,
            };

            // To, CC and BCC are each added only when non-empty, since MailAddressCollection.Add
            // rejects an empty string.
            if (!string.IsNullOrEmpty(to))
                message.To.Add(to);
            if (!string.IsNullOrEmpty(cc))
                message.CC.Add(cc);
            if (!string.IsNullOrEmpty(bcc))
                message.Bcc.Add(bcc);

            var priority = variables.Get(SpecialVariables.Action.Email.Priority);
            if (!string.IsNullOrWhiteSpace(priority))
            {
                // Parsing ignores case, so "high" sets MailPriority.High, while a blank value
                // leaves the MailMessage default in place.
                if (Enum.TryParse(priority, ignoreCase: true, out MailPriority mailPriority))
                {
                    message.Priority = mailPriority;
                }
                else
                {
                    // An invalid priority fails the step after the message is built but before
                    // anything is sent.
                    throw new ControlledFailureException($"The email priority of '{priority}' is not valid. Valid values are 'Low', 'Normal' and 'High'.");
                }
            }

            return message;
        }

        /// <summary>
        /// Literal addresses come first and team addresses after, so the caller's Distinct keeps
        /// the literal spelling. The team lookup runs even when literal addresses are present.
        /// </summary>
        async Task<IEnumerable<string>> GetEmailAddresses(VariableDictionary variables, string emailAddressesVariable, string teamVariable, CancellationToken cancellationToken)
        {
            var addresses = variables.Get(emailAddressesVariable);
            var teams = variables.Get(teamVariable);
            var teamAddresses = await GetEmailAddressesForTeamIdsCsv(teams, cancellationToken);

            var destinations = new List<string>();

            if (!string.IsNullOrWhiteSpace(addresses))
            {
                destinations.AddRange(ParseAddressesFromUserInput(addresses));
            }

            if (!string.IsNullOrWhiteSpace(teamAddresses))
            {
                destinations.AddRange(teamAddresses.Split(','));
            }

            return destinations;
        }

        static IEnumerable<string> ParseAddressesFromUserInput(string addresses)
        {
            var emailAddresses = addresses.Replace(';', ',')
                .Split([','], StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !string.IsNullOrWhiteSpace(x));
            return emailAddresses;
        }

        async Task<SmtpConfiguration> GetConfiguration(CancellationToken cancellationToken)
        {
            // Loads the SMTP configuration by its singleton id through the unit-of-work executor,
            // which is given this method's name.
            return await unitOfWorkExecutor.Execute((IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                queryExecutor.LoadAsync<SmtpConfiguration>(SmtpConfiguration.SingletonId, ct), cancellationToken, nameof(GetConfiguration));
        }

        private async Task<string> GetEmailAddressesForTeamIdsCsv(string teamIdsCsv, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(teamIdsCsv)) return string.Empty;

            // Each comma-separated piece is converted to a team id and null results are dropped,
            // so unrecognised pieces are skipped rather than causing a failure.
            var teamIds = teamIdsCsv.Split(',')
                .Select(x => x.ToTeamId())
                .WhereNotNull()
                .ToReferenceCollection();

            if (!teamIds.Any()) return string.Empty;

            // Members without an email address are left out. The result is joined with commas here
            // and split on commas again by GetEmailAddresses.
            var allEmailAddresses = (await teamMembershipProvider.ExpandUsersForTeams(teamIds, cancellationToken))
                .Where(u => !string.IsNullOrWhiteSpace(u.EmailAddress))
                .Select(u => u.EmailAddress)
                .ToList();

            return string.Join(",", allEmailAddresses);
        }
    }
}
