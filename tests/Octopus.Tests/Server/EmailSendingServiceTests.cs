/*
 * Sends one email through EmailSendingService and checks the message handed to the SMTP client.
 * The SMTP settings come from a faked unit-of-work executor. The command names only a CC
 * recipient, so the message must reach the client with an empty To list and that single CC
 * address.
 */
using System.Net.Mail;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.V1InV2Services;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Extensibility.Actions.HostServices.Users;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Smtp;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Util.SmtpClient;

namespace Octopus.Tests.Server;

public class EmailSendingServiceTests
{
    [Fact]
    public async Task An_email_with_only_cc_recipients_is_sent_with_no_to_address()
    {
        var config = new SmtpConfiguration();
        config.ChangeConnection("smtp.example.com", SmtpPort.FromPort(25), "octopus@example.com", null, false);
        var unitOfWorkExecutor = Substitute.For<IUnitOfWorkExecutor>();
        // Every settings query the service runs returns the prepared configuration, so that same
        // object is expected as the first argument of Send.
        unitOfWorkExecutor.Execute(Arg.Any<Func<IOctopusQueryExecutor, CancellationToken, Task<SmtpConfiguration>>>(), Arg.Any<CancellationToken>(), Arg.Any<string>())
            .Returns(config);
        var client = Substitute.For<ISmtpClient>();
        var service = new EmailSendingService(Substitute.For<Serilog.ILogger>(), unitOfWorkExecutor, client,
            Substitute.For<ITeamMembershipProvider>(), Substitute.For<ITaskContext>(), Substitute.For<ITaskLogFactory>());
        // The positional arguments set the subject and body, and the only recipient is placed in
        // the CC slot.
        var command = new EmailCommand(null!, null!, null!, null!, null!, "Deployed", "Done", false,
            null, null, "ops@example.com", null, null, null, null);

        await service.SendEmail(command, Substitute.For<ITaskLog>(), CancellationToken.None);

        await client.Received(1).Send(config, Arg.Is<MailMessage>(m => m.To.Count == 0 && m.CC.Single().Address == "ops@example.com"), Arg.Any<CancellationToken>());
    }
}
