/*
 * Validates platform hub accounts with two checks. Before the Name and Slug rules run, PreValidate
 * sends the account's Details object to every validator from the account type registry that
 * accepts its runtime type. The registry's validators are gathered once, when the constructor
 * runs.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Validation
{
    public class PlatformHubAccountValidator : AbstractValidator<PlatformHubAccount>, IDocumentValidator<PlatformHubAccount>
    {
        /// <summary>
        /// Holds one validator from each type provider in the registry.
        /// </summary>
        readonly System.Collections.Generic.List<IValidator> contributedValidators;

        public PlatformHubAccountValidator(AccountTypeRegistry accountTypeRegistry)
        {
            contributedValidators = new System.Collections.Generic.List<IValidator>();
            foreach (var item in accountTypeRegistry.GetAllTypeProviders())
            {
                contributedValidators.Add(item.Validator);
            }

            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Slug).MustBeAValidSlug();
        }

        protected override bool PreValidate(ValidationContext<PlatformHubAccount> context, ValidationResult result)
        {
            var instance = context.InstanceToValidate;
            // A missing Details object throws instead of being reported as a validation error.
            if (instance.Details == null)
            {
                throw new System.NullReferenceException(
                    "instance.Details must not be null. Check the code in AccountContributionsRule.AfterMapBeforeStore() to ensure the Endpoint property is being defined correctly.");
            }

            // A validator runs only if CanValidateInstancesOfType accepts the Details runtime
            // type. If several validators match, the errors from all of them are collected.
            var errors =
                contributedValidators
                    .Where(v => v.CanValidateInstancesOfType(instance.Details.GetType()))
                    .SelectMany(x => x.Validate(new ValidationContext<object>(instance.Details)).Errors);

            result.Errors.AddRange(errors);

            // Returning true lets validation continue, so the Name and Slug rules still run after
            // the contributed errors are added.
            return true;
        }
    }
}
