using FluentValidation;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// The validator the migrator's VariableSetImporter checks an imported variable set with. The
    /// importer itself refuses a set without a source or destination owner, so no rule is added here.
    /// </summary>
    public class VariableSetValidator : AbstractValidator<VariableSet>, IDocumentValidator<VariableSet>
    {
    }
}
