/*
 * Converts the value of one VariableDeclaration according to its declared variable type and writes
 * a successful result back into the declaration's Value. String, Sensitive and Certificate
 * variables are left unchanged. WorkerPool values are mapped as WorkerPoolIdOrName. Every other
 * type is mapped as an account identifier: PlatformHubAccountIdOrName when the entity comes from
 * Platform Hub, AccountIdOrName otherwise. At most one failure is returned.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class VariableDeclarationReference : ITinyTypeReference
    {
        readonly string path;
        readonly VariableDeclaration declaration;
        readonly bool isFromPlatformHub;

        public VariableDeclarationReference(string path, VariableDeclaration declaration, bool isFromPlatformHub)
        {
            this.path = path;
            this.declaration = declaration;
            this.isFromPlatformHub = isFromPlatformHub;
        }

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            MappingFailure failure;
            if (declaration.Type == VariableType.String || declaration.Type == VariableType.Sensitive)
            {
                failure = null;
            }
            else if (declaration.Type == VariableType.WorkerPool)
            {
                failure = ConvertValueForType<WorkerPoolIdOrName>(conversionFunc);
            }
            else if (declaration.Type == VariableType.Certificate)
            {
                failure = null;
            }
            else
            {
                // This branch covers every VariableType not named above, so any such type is
                // converted as an account identifier.
                failure = isFromPlatformHub ? ConvertValueForType<PlatformHubAccountIdOrName>(conversionFunc) : ConvertValueForType<AccountIdOrName>(conversionFunc);
            }

            if (failure == null)
                return Array.Empty<MappingFailure>();

            return new[] {failure};
        }

        MappingFailure ConvertValueForType<T>(TinyTypeConversionFunc conversionFunc)
        {
            // T only selects the target type given to the function; the input is always the
            // declaration's current Value string.
            var conversionResult = conversionFunc(typeof(T), declaration.Value);

            if (conversionResult is SuccessfulTinyTypeConversionResult r)
            {
                // Value is assigned by reflection on the declaration's runtime type, replacing the
                // raw string with the converted one.
                declaration.GetType().GetProperty("Value")
                    .SetValue(declaration, r.NewValue);
                return null;
            }

            // The failure records the unconverted value and the declaration's path, and Value is
            // left as it was.
            return new MappingFailure(declaration.Value, path);
        }
    }
}
