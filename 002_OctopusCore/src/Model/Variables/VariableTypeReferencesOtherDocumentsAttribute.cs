/*
 * Marks VariableType enum members; ReferencesOtherDocuments reads this marker.
 */
using System;

namespace Octopus.Core.Model.Variables
{
    [AttributeUsage(AttributeTargets.Field)]
    public class VariableTypeReferencesOtherDocumentsAttribute : Attribute
    {
    }
}
