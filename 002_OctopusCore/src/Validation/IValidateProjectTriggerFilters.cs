using FluentValidation;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// A validator for one kind of project trigger filter. ProjectTriggerValidator is given all of
    /// them and runs each one that can validate the trigger's filter type.
    /// </summary>
    public interface IValidateProjectTriggerFilters : IValidator
    {
    }
}
