/*
 * Exposes KnownExecutionErrorDtoMapper.FromException through
 * IMapToKnownExecutionErrorDtoFromException, so callers can receive exception-to-DTO mapping as an
 * injected dependency.
 */
using System;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.ExecutionsV2
{
    public class MapToKnownExecutionErrorDtoFromException : IMapToKnownExecutionErrorDtoFromException
    {
        public KnownExecutionErrorDto? Map(Exception exception)
        {
            return KnownExecutionErrorDtoMapper.FromException(exception);
        }
    }
}
