using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

/// <summary>
/// Adds an action type's own rules to the validator that checks every deployment action.
/// </summary>
public interface IDeploymentActionValidator
{
    void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator);
}
