/*
 * Maps an exception to a KnownExecutionErrorDto; the nullable return leaves room for exceptions
 * with no known mapping.
 */
using System;
using Octopus.Common.MessageContracts.ServiceBus;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;

public interface IMapToKnownExecutionErrorDtoFromException
{
    KnownExecutionErrorDto? Map(Exception exception);
}
