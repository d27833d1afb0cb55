using FluentValidation;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// A validator for one kind of project trigger action. ProjectTriggerValidator is given all of
    /// them and runs each one that can validate the trigger's action type.
    /// </summary>
    public interface IValidateProjectTriggerActions : IValidator
    {
    }
}
