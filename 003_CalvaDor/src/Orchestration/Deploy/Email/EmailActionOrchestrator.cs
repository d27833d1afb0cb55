/*
 * Handles a start command for an email step. It loads the deployment manifest and finds the action
 * the command names, then reads the stored SMTP settings. If those settings are not configured, it
 * reports failure through the supervised activity and stops. Otherwise it evaluates the action's
 * variables into a subject, body, HTML flag and recipients, builds a MailMessage from them, sends
 * it through the injected SMTP client and reports success. Logging and the final outcome of every
 * path go through the one supervised aspect registered in the constructor.
 */
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Email;
using Octopus.Platform.Deployment.Server.Email;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model.Smtp;
using Octopus.Platform.Variables;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Email
{
    [Description("Email Action")]
    public class EmailActionOrchestrator : TransientActor,
        ICreatedByAsync<StartEmailActionCommand>
    {
        readonly ISmtpClient client;
        readonly IDeploymentManifestLoader manifestLoader;
        readonly IDocumentStore store;
        readonly ISupervisedActivity supervised;

        public EmailActionOrchestrator(ISmtpClient client,
            IDeploymentManifestLoader manifestLoader, IDocumentStore store)
        {
            this.client = client;
            this.manifestLoader = manifestLoader;
            this.store = store;
            // The aspect is registered once here and kept in a field, so ReceiveAsync and both
            // helpers log to the same activity.
            supervised = RegisterAspect<SupervisedActivity>();
        }

        public async Task ReceiveAsync(StartEmailActionCommand message)
        {
            var manifest = await manifestLoader.LoadAsync(message.DeploymentId);
            var action = manifest.Process.FindAction(message.DeploymentActionId);

            var smtp = await LoadSmtpConfiguration();
            if (!smtp.IsConfigured)
            {
                supervised.Fail("Your SMTP server settings have not been configured. An Octopus Administrator will need to configure them in the Configuration->SMTP tab.");
                // Returning here means no variables are evaluated and nothing is sent.
                return;
            }

            var msg = CreateMessage(smtp, action, manifest);

            supervised.Activity.Verbose("Sending email message...");
            client.Send(smtp, msg);
            supervised.SucceedWithInfo("Email sent!");
        }

        async Task<SmtpConfiguration> LoadSmtpConfiguration()
        {
            supervised.Activity.Verbose("Loading SMTP settings");

            // The session only reads the single settings document and is disposed as soon as the
            // load completes.
            using (var session = store.SafeOpenAsyncSession())
            {
                var configuration = await session.LoadAsync<SmtpConfiguration>(SmtpConfiguration.SingletonId);
                return configuration;
            }
        }

        MailMessage CreateMessage(SmtpConfiguration smtp, Platform.Documents.Model.Projects.DeploymentAction action, IDeploymentManifest manifest)
        {
            var vars = manifest.GetVariableDefinitions(action, null);
            // Evaluate runs before any Get, so the values read below are the evaluated ones.
            vars.Evaluate();

            var subject = vars.Get(SpecialVariables.Action.Email.Subject);
            var body = vars.Get(SpecialVariables.Action.Email.Body);
            // If the flag is absent, the body is sent as plain text.
            var isHtml = vars.GetFlag(SpecialVariables.Action.Email.IsHtml, false);
            var to = vars.Get(SpecialVariables.Action.Email.To);
            var cc = vars.Get(SpecialVariables.Action.Email.Cc);
            var bcc = vars.Get(SpecialVariables.Action.Email.Bcc);

            supervised.Activity.Verbose("Email parameters:");
            supervised.Activity.Verbose(" Subject: " + subject);
            supervised.Activity.Verbose(" To: " + to);
            supervised.Activity.Verbose(" Cc: " + cc);
            supervised.Activity.Verbose(" Bcc: " + bcc);

            var msg = new MailMessage
            {
                From = new MailAddress(smtp.SendEmailFrom),
                Subject = subject,
                Body = body,
                IsBodyHtml = isHtml,
            };

            // To is added without a blank check, unlike Cc and Bcc. The string form of Add accepts
            // a comma-separated list, but it throws on an empty value.
            msg.To.Add(to);
            // Cc and Bcc are optional, so blank values are skipped rather than passed to Add.
            if (!string.IsNullOrWhiteSpace(cc))
            {
                msg.CC.Add(cc);
            }

            if (!string.IsNullOrWhiteSpace(bcc))
            {
                msg.Bcc.Add(bcc);
            }

            return msg;
        }
    }
}
