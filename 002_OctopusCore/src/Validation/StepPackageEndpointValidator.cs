/*
 * Validates a step package endpoint's inputs by handing them to the injected inputs validator,
 * then records each returned error against a path built from the endpoint's property name plus the
 * error's inner path. StepInputValidationError is the result type that carries each error: a path
 * within the inputs and a message.
 */
using System.Threading;
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Validation;

public class StepPackageEndpointValidator : AbstractValidator<StepPackageEndpoint>
{
    public StepPackageEndpointValidator(IStepPackageInputsValidator inputsValidator)
    {
        RuleFor(x => x.Inputs)
            .CustomAsync(async (StepPackageInputs inputs, ValidationContext<StepPackageEndpoint> context, CancellationToken innerCancellationToken) =>
            {
                var endpoint = context.InstanceToValidate;

                // The endpoint's target type id and step package version pick which package's
                // schema and script are applied.
                var validationMessages = await inputsValidator.Validate(endpoint!.DeploymentTargetTypeId, endpoint.StepPackageVersion, inputs.Value!, innerCancellationToken);
                //The property name of the Inputs field will be different in the UI, so we use the parent context which is assumed to be the endpoint's property name
                var inputsPropertyPath = StepPackageInputPath.CreateFromPath(((IValidationContext)context).ParentContext!.PropertyChain.BuildPropertyName(nameof(StepPackageEndpoint.Inputs)));

                validationMessages.ForEach(validationError =>
                {
                    // Combine joins the outer property path with the error's inner path. For
                    // example, outer Endpoint.Inputs with inner url gives Endpoint.Inputs.url, and
                    // with inner [0] gives Endpoint.Inputs[0].
                    var path = inputsPropertyPath.Combine(validationError.Path);
                    context.AddFailure(path.Path, validationError.Error);
                });
            });
    }
}

/// <summary>
/// Read-only pair of an input path and its error message, returned by the inputs validators.
/// </summary>
public class StepInputValidationError
{
    public StepInputValidationError(StepPackageInputPath path, string error)
    {
        Path = path;
        Error = error;
    }

    public StepPackageInputPath Path { get; }

    public string Error { get; }
}
