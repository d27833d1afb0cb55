/*
 * Sends one test email to the address in the task arguments, using the stored SMTP configuration.
 * Execute loads the singleton configuration in its own unit of work and logs the host, port, SSL
 * flag, sender and authentication details at verbose level. It then builds a plain-text message
 * with CreateMessage and hands it to the SMTP client. A send failure is logged and rethrown unless
 * cancellation was requested, in which case the task returns quietly. An
 * OperationCanceledException raised elsewhere in the body is logged as "Cancelled" instead of
 * failing the task.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util.SmtpClient;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.TestEmail;

public class TestEmailTaskArguments
{
    public TestEmailTaskArguments(string emailAddress)
    {
        EmailAddress = emailAddress;
    }

    public string EmailAddress { get; }
}

[TaskController("TestEmail", typeof(TestEmailTaskArguments))]
public class TestEmailTaskController : ITaskController
{
    private readonly ILogger logger;
    private readonly TestEmailTaskArguments arguments;
    private readonly ISmtpClient client;
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    private readonly ITaskLog taskLog;

    public TestEmailTaskController(ILogger logger, TestEmailTaskArguments arguments, ISmtpClient client, IUnitOfWorkExecutor unitOfWorkExecutor, ITaskLog taskLog)
    {
        this.logger = logger;
        this.arguments = arguments;
        this.client = client;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskLog = taskLog;
    }

    public async Task Execute(CancellationToken cancellationToken)
    {
        try
        {
            // get the configuration
            var smtp = await GetConfiguration(cancellationToken);

            taskLog.Verbose("SMTP host: " + smtp.SmtpHost);
            taskLog.Verbose("SMTP port: " + smtp.SmtpPort);
            taskLog.Verbose("SSL enabled: " + smtp.EnableSsl);
            taskLog.Verbose("From: " + smtp.SendEmailFrom);
            // The credential type decides which fields are logged; any other type, including null,
            // falls to the default and logs no authentication.
            switch (smtp.Credentials)
            {
                case UsernamePasswordSmtpCredentialDetails upc:
                    taskLog.Verbose("Authentication: Username/Password");
                    taskLog.Verbose("SMTP login: " + upc.Username);
                    // The password itself is never written: the mask appears when a value is set,
                    // and an empty string when the password or its value is null.
                    taskLog.Verbose("SMTP password: " + (upc.Password?.Value != null ? Octopus.Shared.Security.Masking.SensitiveDataMask<object>.Mask : ""));
                    break;
                case GoogleOAuthSmtpCredentialDetails googleOauth:
                    taskLog.Verbose("Authentication: Google OAuth");
                    taskLog.Verbose("Google OAuth Audience: " + googleOauth.Audience);
                    taskLog.Verbose("Google OAuth Service Account: " + googleOauth.ServiceAccount);
                    break;
                case AzureOAuthSmtpCredentialDetails azureOauth:
                    taskLog.Verbose("Authentication: Azure OAuth");
                    taskLog.Verbose("Azure OAuth Audience: " + azureOauth.Audience);
                    // When Scopes is null, the log shows the fixed default scope string that the
                    // code supplies.
                    taskLog.Verbose("Azure OAuth Scopes: " + (azureOauth.Scopes ?? "https://outlook.office365.com/.default"));
                    taskLog.Verbose("Azure OAuth Client ID: " + azureOauth.ClientId);
                    taskLog.Verbose("Azure OAuth Tenant ID: " + azureOauth.TenantId);
                    break;
                default:
                    taskLog.Verbose("Authentication: None");
                    break;
            }

            var message = CreateMessage(smtp, arguments.EmailAddress);
            taskLog.Verbose("To: " + arguments.EmailAddress);
            taskLog.Info("Sending test email...");
            try
            {
                await client.Send(smtp, message, cancellationToken);
            }
            catch (Exception e)
            {
                // A send failure during cancellation returns without logging anything, so neither
                // "Email sent." nor "Cancelled" is written.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                logger.Error(e, "Failed to send email");
                // A bare throw keeps the original stack trace; unless the exception is an
                // OperationCanceledException it passes the outer catch and fails the task.
                throw;
            }

            taskLog.Info("Email sent.");
        }
        catch (OperationCanceledException)
        {
            taskLog.Error("Cancelled");
        }
    }

    /// <summary>
    /// MailAddress throws when SendEmailFrom is null, empty or malformed, and adding a malformed
    /// recipient to To throws too; both happen before the send and outside the inner catch.
    /// </summary>
    MailMessage CreateMessage(Core.Model.Smtp.SmtpConfiguration smtp, string to)
    {
        return new MailMessage
        {
            From = new MailAddress(smtp.SendEmailFrom),
            Subject = "Octopus Deploy email test",
            Body = "Hello, this is a test email from your Octopus Deploy server.",
            IsBodyHtml = false,
            To = { to }
        };
    }

    /// <summary>
    /// The configuration is loaded by its fixed singleton id in a separate unit of work, so that
    /// query scope ends before any SMTP traffic starts.
    /// </summary>
    async Task<Core.Model.Smtp.SmtpConfiguration> GetConfiguration(CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, Core.Model.Smtp.SmtpConfiguration>(async (queryExecutor, ct) => await queryExecutor.LoadAsync<Core.Model.Smtp.SmtpConfiguration>(Core.Model.Smtp.SmtpConfiguration.SingletonId, ct), cancellationToken, "GetConfiguration");
    }
}
