/*
 * Declares a single asynchronous email send that takes a service-bus email command, a task log for
 * output and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;

// ReSharper disable once CheckNamespace
namespace CalvaDor.ExecutionsV2.V1InV2Services;

public interface IEmailSendingService
{
    Task SendEmail(EmailCommand command, ITaskLog taskLog, CancellationToken cancellationToken);
}
