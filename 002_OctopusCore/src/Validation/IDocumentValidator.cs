using FluentValidation;

namespace Octopus.Core.Validation;

/// <summary>
/// The validator of one stored document type; FluentValidationModule registers each validator
/// under its interfaces, so asking for IDocumentValidator of a document finds its validator.
/// </summary>
public interface IDocumentValidator<in TDocument> : IValidator<TDocument>
{
}
