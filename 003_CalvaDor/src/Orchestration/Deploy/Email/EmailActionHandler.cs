/*
 * Sends a deployment email through the configured SMTP server. Execute loads the singleton SMTP
 * configuration and fails with a controlled failure when it is not configured. It then builds the
 * message and hands it to the injected ISmtpClient. The message merges typed To, Cc and Bcc
 * addresses with the emails of active members of the chosen teams, and removes duplicates without
 * regard to case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Nevermore;
using Octostache;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Users;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Email
{
    public class EmailActionHandler : IServerActionHandler, IWorkerActionHandler
    {
        readonly ILog log = Log.Octopus();
        readonly IRelationalStore store;
        readonly ISmtpClient client;

        public EmailActionHandler(IRelationalStore store, ISmtpClient client)
        {
            this.store = store;
            this.client = client;
        }

        public void Execute(ActionCommand command)
        {
            Execute(command, null);
        }

        public void Execute(ActionCommand command, Machine machine)
        {
            var smtp = GetConfiguration();
            // The check runs before variables are evaluated or teams are queried, so a missing
            // SMTP setup fails without further reads.
            if (!smtp.IsConfigured())
                throw new ControlledFailureException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");

            var message = CreateMessage(smtp, command, machine);

            log.Verbose("Sending email message...");
            client.Send(smtp, message);
            log.Info("Email sent!");
        }

        MailMessage CreateMessage(SmtpConfiguration smtp, ActionCommand command, Machine machine)
        {
            var variables = command.EvaluateVariables(machine);
            var subject = variables.Get(SpecialVariables.Action.Email.Subject);
            var body = variables.Get(SpecialVariables.Action.Email.Body);
            var isHtml = variables.GetFlag(SpecialVariables.Action.Email.IsHtml);

            // Typed addresses may be separated by semicolons or commas. Semicolons become commas
            // so both forms split the same way below.
            var toAddress = ConvertSemicolonToComma(variables.Get(SpecialVariables.Action.Email.To));
            var toTeamIds = variables.Get(SpecialVariables.Action.Email.ToTeamIds);
            var toTeamEmails = GetEmailAddressesForTeamIdsCsv(toTeamIds);

            var cc = ConvertSemicolonToComma(variables.Get(SpecialVariables.Action.Email.CC));
            var ccTeamIds = variables.Get(SpecialVariables.Action.Email.CCTeamIds);
            var ccTeamEmails = GetEmailAddressesForTeamIdsCsv(ccTeamIds);

            var bcc = ConvertSemicolonToComma(variables.Get(SpecialVariables.Action.Email.Bcc));
            var bccTeamIds = variables.Get(SpecialVariables.Action.Email.BccTeamIds);
            var bccTeamEmails = GetEmailAddressesForTeamIdsCsv(bccTeamIds);

            var message = new MailMessage
            {
                From = new MailAddress(smtp.SendEmailFrom),
                Subject = subject,
                Body = body,
                IsBodyHtml = isHtml,
            };

            var allTo = new List<string>();
            if (!string.IsNullOrWhiteSpace(toAddress))
            {
                allTo.AddRange(toAddress.Split(','));
            }                

            if (!string.IsNullOrWhiteSpace(toTeamEmails))
            {
                allTo.AddRange(toTeamEmails.Split(','));
            }

            var allCc = new List<string>();
            
            if (!string.IsNullOrWhiteSpace(cc))
            {
                allCc.AddRange(cc.Split(','));
            }

            if (!string.IsNullOrWhiteSpace(ccTeamEmails))
            {
                allCc.AddRange(ccTeamEmails.Split(','));                
            }

            var allBcc = new List<string>();
            if (!string.IsNullOrWhiteSpace(bcc))
            {
                allBcc.AddRange(bcc.Split(','));
            }

            if (!string.IsNullOrWhiteSpace(bccTeamEmails))
            {
                allBcc.AddRange(bccTeamEmails.Split(','));
            }

            var to = string.Join(",", allTo.Distinct(System.StringComparer.OrdinalIgnoreCase));

            var cc2 = string.Join(",", allCc.Distinct(System.StringComparer.OrdinalIgnoreCase));

            var bcc2 = string.Join(",", allBcc.Distinct(System.StringComparer.OrdinalIgnoreCase));

            log.Verbose("Email parameters:");
            log.Verbose($"Subject: {subject}");
            log.Verbose($"To: {to}");
            log.Verbose($"Cc: {cc2}");
            log.Verbose($"Bcc: {bcc2}");

            // To, Cc and Bcc are each added only when non-empty, since MailAddressCollection.Add
            // throws on an empty string.
            if (!string.IsNullOrEmpty(to))
                message.To.Add(to);
            if (!string.IsNullOrEmpty(cc2))
                message.CC.Add(cc2);
            if (!string.IsNullOrEmpty(bcc2))
                message.Bcc.Add(bcc2);

            return message;
        }

        static string ConvertSemicolonToComma(string addresses)
        {
            // Null passes through as null, which the later whitespace checks treat as no
            // addresses.
            return addresses?.Replace(';', ',');
        }

        SmtpConfiguration GetConfiguration()
        {
            using (var trans = store.BeginTransaction(name: "EmailActionHandler"))
            {
                return trans.Load<SmtpConfiguration>(SmtpConfiguration.SingletonId);
            }
        }
        
        string GetEmailAddressesForTeamIdsCsv(string teamIdsCsv)
        {
            // Blank input returns an empty string without opening a transaction, and callers treat
            // that as no team addresses.
            if (string.IsNullOrWhiteSpace(teamIdsCsv))
            {
                return string.Empty;
            }

            var teamIds = teamIdsCsv.Split(',');
            if (!teamIds.Any())
            {
                return string.Empty;
            }

            using (var trans = store.BeginTransaction())
            {
                var teams = trans.Query<Team>()
                    .Where("[Id] IN @teamIds")
                    .Parameter("teamIds", teamIds)
                    .ToList();

                // Users in several teams collapse to one ID. An empty membership returns before
                // any user query.
                var userIds = teams.SelectMany(x => x.MemberUserIds).Distinct().ToList();
                if (!userIds.Any())
                {
                    return string.Empty;
                }

                // Only active users are included, so deactivated team members receive nothing.
                var users = trans.Query<User>()
                    .Where("[Id] IN @userIds AND [IsActive]=1")
                    .Parameter("userIds", userIds)
                    .ToList();

                if (!users.Any())
                {
                    return string.Empty;
                }

                // Users without an email address are dropped. If none remain, string.Join returns
                // an empty string.
                var userEmails = users.Where(u => !string.IsNullOrWhiteSpace(u.EmailAddress)).Select(u => u.EmailAddress).ToList();
                return string.Join(",", userEmails);

            }
        }
    }
}
