/*
 * Reports whether a VariableType member carries VariableTypeReferencesOtherDocumentsAttribute by
 * looking the attribute up on that member.
 */
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Variables
{
    public static class VariableTypeExtensions
    {
        public static bool ReferencesOtherDocuments(this VariableType variableType)
        {
            return variableType.GetAttributeOfType<VariableTypeReferencesOtherDocumentsAttribute>() != null;
        }
    }
}
