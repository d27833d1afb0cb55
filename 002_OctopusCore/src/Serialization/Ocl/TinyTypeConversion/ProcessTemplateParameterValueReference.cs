/*
 * Converts the value of one template parameter through a caller-supplied conversion function,
 * editing the parameter in place. Convert decides from the parameter type whether any conversion
 * applies, and ConvertValueForType performs it, reporting at most one failure located at the path
 * given to the constructor.
 */
using System;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Accounts;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    /// <summary>
    /// TemplateParameterValue holds an scripted action parameter that has a type that is relatable to another value
    /// </summary>
    public class ProcessTemplateParameterValueReference : ITinyTypeReference
    {
        private readonly string path;
        private readonly TemplateParameterValue parameterValue;

        public ProcessTemplateParameterValueReference(string path, TemplateParameterValue parameterValue)
        {
            this.path = path;
            this.parameterValue = parameterValue;
        }

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            // Each parameter could be a different type
            MappingFailure? mapping;

            // String, Sensitive, WorkerPool and Certificate parameters are left untouched and
            // report nothing, and every other type falls through to the account conversion below.
            if (parameterValue.Type == VariableType.String ||
                parameterValue.Type == VariableType.Sensitive)
            {
                mapping = null;
            }
            else if (parameterValue.Type == VariableType.WorkerPool)
            {
                mapping = null;
            }
            else if (parameterValue.Type == VariableType.Certificate)
            {
                mapping = null;
            }

            else
            {
                mapping = ConvertValueForType<PlatformHubAccountIdOrName>(conversionFunc);
            }

            // Yields either an empty array or an array of exactly one failure.
            return mapping == null ? Array.Empty<MappingFailure>() : new[] { mapping };
        }

        private MappingFailure? ConvertValueForType<T>(TinyTypeConversionFunc conversionFunc)
        {
            if (conversionFunc(typeof(T), parameterValue.Value.Value) is SuccessfulTinyTypeConversionResult success)
            {
                // Replaces the parameter's value with a new PropertyValue wrapping the converted
                // string. On failure the old value stays and its raw string is reported.
                parameterValue.Value = new PropertyValue(success.NewValue);
                return null;
            }

            return new MappingFailure(parameterValue.Value.Value, path);
        }
    }
}
