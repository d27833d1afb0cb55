/*
 * Selects the converters registered for a service message name and describes each by the command
 * and response types of its closed IConvertServiceMessageToCommand<,> interfaces, which
 * ServiceMessageCommandExecutor uses to close IMediator.Do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public record ConverterDetails(Type CommandType, Type ResponseType, IConvertServiceMessageToCommand Converter);

public class ServiceMessageConverterProvider
{
    private readonly IConvertServiceMessageToCommand[] converters;

    public ServiceMessageConverterProvider(IConvertServiceMessageToCommand[] converters)
    {
        this.converters = converters;
    }

    public List<ConverterDetails> GetConverters(string messageName)
    {
        return converters
            .Where(o => string.Equals(o.SupportedMessageName,
                messageName,
                StringComparison.CurrentCultureIgnoreCase))
            .SelectMany(converter =>
            {
                // Names match case-insensitively under the current culture; a converter
                // implementing the generic interface for two command types yields two entries, and
                // one implementing only the non-generic interface yields none.
                var converterInterfaceTypes = converter.GetType().GetInterfaces()
                    .Where(@interface => @interface.IsGenericType &&
                        @interface.GetGenericTypeDefinition() ==
                        typeof(IConvertServiceMessageToCommand<,>));
                return converterInterfaceTypes.Select(@interface =>
                {
                    var converterGenericTypes = @interface.GetGenericArguments();
                    return new ConverterDetails(converterGenericTypes[0], converterGenericTypes[1], converter);
                }).ToList();
            })
            .ToList();
    }
}
