/*
 * Validates a space account by combining its own name, slug and tenant id rules with validators
 * contributed by every registered account type provider. The contributed validators are gathered
 * once at construction. Before the own rules run, PreValidate passes the account's Details to each
 * contributed validator that accepts its runtime type and adds their failures to the result.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Accounts.Spaces;

namespace Octopus.Core.Validation;

public class AccountValidator : AbstractValidator<SpaceAccount>, IDocumentValidator<SpaceAccount>
{
    readonly List<IValidator> contributedValidators;


    public AccountValidator(Accounts.AccountTypeRegistry accountTypeRegistry)
    {
        contributedValidators = new List<IValidator>();
        foreach (var accountDetailsWithState in accountTypeRegistry.GetAllTypeProviders())
        {
            contributedValidators.Add(accountDetailsWithState.Validator);
        }

        RuleFor(p => p.Name).MustBeAValidName(maxLength: 200);
        RuleFor(p => p.Slug).MustBeAValidSlug();
        RuleForEach(p => p.TenantIds).MustBeAValidId(maxLength: 2000);
    }

    protected override bool PreValidate(ValidationContext<SpaceAccount> context, FluentValidation.Results.ValidationResult result)
    {
        var instance = context.InstanceToValidate;

        if (instance.Details == null)
        {
            throw new System.NullReferenceException("instance.Details must not be null. Check the code in AccountContributionsRule.AfterMapBeforeStore() to ensure the Endpoint property is being defined correctly.");
        }

        var errors = contributedValidators
            .Where(v => v.CanValidateInstancesOfType(instance.Details.GetType()))
            .SelectMany(x => x.Validate(new ValidationContext<object>(instance.Details)).Errors);
        result.Errors.AddRange(errors);

        // Returning true keeps the name, slug and tenant rules running after the contributed
        // checks, so both sets of failures are reported together.
        return true;
    }
}
