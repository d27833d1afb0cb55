using FluentValidation;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

/// <summary>
/// Adds an extension's rules for the deployment actions it knows to the validator every action
/// passes through.
/// </summary>
public interface IDeploymentActionValidator
{
    void AddDeploymentValidationRule(AbstractValidator<DeploymentActionValidationContext> validator);
}
