/*
 * Adds a reusable rule to any validator whose subject may come from a step package. When
 * IsFromStepPackage holds, its Inputs are checked by the injected inputs validator, and every
 * returned error is recorded under the outer property path combined with the error's inner path.
 * The condition builder is returned, so callers can chain further FluentValidation conditions such
 * as Otherwise.
 */
using System.Threading;
using FluentValidation;
using FluentValidation.Validators;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Validation;

public static class StepPackageInputsValidatorHelpers
{
    public static IConditionBuilder ValidateStepPackageInputs<T>(
        this AbstractValidator<T> validator,
        IStepPackageInputsValidator inputsValidator)
        where T : IMayBeFromAStepPackage
    {
        return validator.When(
            x => x.IsFromStepPackage(),
            () =>
            {
                validator.RuleFor(x => x.Inputs)
                    .CustomAsync(async (StepPackageInputs inputs, ValidationContext<T> context, CancellationToken innerCancellationToken) =>
                    {
                        // The subject is read through the interface, so the same rule serves any T
                        // that satisfies the constraint.
                        var subject = context.InstanceToValidate as IMayBeFromAStepPackage;

                        // The subject's step package id and version pick the schema and the
                        // validation script.
                        var validationMessages = await inputsValidator.Validate(subject!.StepPackageId!, subject.StepPackageVersion!, inputs.Value!, innerCancellationToken);
                        //The property name of the Inputs field will be different in the UI, so we use the parent context which is assumed to be the endpoint's property name
                        var inputsPropertyPath = StepPackageInputPath.CreateFromPath(((IValidationContext)context).ParentContext!.PropertyChain.BuildPropertyName(nameof(IMayBeFromAStepPackage.Inputs)));

                        validationMessages.ForEach(validationError =>
                        {
                            // For example, outer Step.Inputs with inner items[0] gives
                            // Step.Inputs.items[0].
                            var path = inputsPropertyPath.Combine(validationError.Path);
                            context.AddFailure(path.Path, validationError.Error);
                        });
                    });
            }
        );
    }
}
