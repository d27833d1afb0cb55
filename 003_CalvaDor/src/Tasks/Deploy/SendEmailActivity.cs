/*
 * Sends the notification email for a deployment step. Execute skips the step when it lists
 * environments that exclude the current one. It fails the activity when SMTP is not configured,
 * and otherwise builds a MailMessage through CreateMessage and hands it to the injected
 * ISmtpClient. CreateMessage stores the step's subject and body as temporary variables so the
 * VariableEvaluator processes them with the other gathered variables before the message is
 * addressed.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Deploy
{
    public class SendEmailActivity : Activity<SendEmailActivity.Message>
    {
        private readonly ISmtpClient client;

        public SendEmailActivity(ISmtpClient client)
        {
            this.client = client;
        }

        public class Message : ActivityMessage
        {
            public IDeploymentContext Context { get; set; }
            public EmailStep Step { get; set; }
        }

        public override async Task Execute(Message message)
        {
            // An empty Environments list means the step applies to every environment. Only a
            // non-empty list that lacks the current environment's Id skips sending, and that skip
            // returns normally instead of failing.
            if (message.Step.Environments.Count > 0 && !message.Step.Environments.Contains(message.Context.Environment.Id))
            {
                Log.Info("This email step does not apply to the current environment. No email will be sent.");
                return;
            }

            var smtp = message.Context.SmtpConfiguration;
            // Missing SMTP settings count as a failure, not a skip: the error is logged and
            // ActivityFailedException is thrown before any message is built.
            if (!smtp.IsConfigured)
            {
                Log.Error("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");
                throw new ActivityFailedException("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");
            }

            var email = message.Step;
            var mailMessage = CreateMessage(smtp, email, message.Context);

            Log.Debug("Sending email message...");
            // Awaited so that a send failure surfaces as an exception from Execute, and "Email
            // sent!" is logged only after the send task completes.
            await client.Send(smtp, mailMessage);
            Log.Info("Email sent!");
        }

        private MailMessage CreateMessage(SmtpConfiguration smtp, EmailStep email, IDeploymentContext context)
        {
            // The criteria set only Step, leaving Machine null, so the gathering is scoped to this
            // email step alone.
            var gatheredVariables = context.GatherVariables(new VariableCriteria {Step = email});
            // Subject and body are stored under these two names so that Evaluate processes them
            // like any other variable; their evaluated values are read back by the same names
            // below.
            gatheredVariables.Set("__OctopusEmailSubject",email.Subject);
            gatheredVariables.Set("__OctopusEmailBody", email.Body);
            var evaluator = new VariableEvaluator();
            evaluator.Evaluate(gatheredVariables);
            var subject = gatheredVariables.GetValue("__OctopusEmailSubject");
            var body = gatheredVariables.GetValue("__OctopusEmailBody");

            Log.Debug("The email subject is: " + subject);

            // The sender always comes from the SMTP configuration, never from the step, and
            // MailAddress throws if SendEmailFrom is null, empty or not a valid address.
            var message = new MailMessage
                          {
                              From = new MailAddress(smtp.SendEmailFrom)
                          };

            // MailAddressCollection.Add accepts a comma-separated list, so each of these fields
            // can carry several recipients. Cc and Bcc are added only when they contain
            // non-whitespace text.
            message.To.Add(email.To);
            if (!string.IsNullOrWhiteSpace(email.Cc))
            {
                message.CC.Add(email.Cc);
            }
            if (!string.IsNullOrWhiteSpace(email.Bcc))
            {
                message.Bcc.Add(email.Bcc);
            }
            message.Subject = subject;
            message.Body = body;
            message.IsBodyHtml = email.IsHtml;

            return message;
        }
    }
}
