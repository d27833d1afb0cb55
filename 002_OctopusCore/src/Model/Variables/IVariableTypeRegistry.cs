using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables;

public interface IVariableTypeRegistry
{
    // Resolve a string into the enum type.
    VariableType Resolve(string type);

    // Get document type from variable type
    DocumentType? GetDocumentType(VariableType variableType);

    // Get variable types from document type
    IEnumerable<VariableType> GetVariableTypesForDocument(DocumentType documentType);

    // Get all types
    IEnumerable<VariableType> GetAllVariableTypes();
}
