/*
 * Declares a document validator for CalvaDorNode with no rules, so any instance validates
 * successfully.
 */
using FluentValidation;
using Octopus.Core.Model.Clustering;

namespace Octopus.Core.Validation;

public class CalvaDorNodeValidator : AbstractValidator<CalvaDorNode>, IDocumentValidator<CalvaDorNode>
{
    public CalvaDorNodeValidator()
    {
    }
}
