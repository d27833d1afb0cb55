/*
 * Extends the base endpoint validation with a check that the account behind the supplied id has a
 * type the endpoint's deployment target type supports. The base rules always run first. The
 * account check is skipped when no id was given or no account is found. Otherwise a failure on
 * AccountId listing the supported types is appended to the same result.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Validation;

public class AccountTypeValidator : AbstractValidator<Endpoint>
{
    readonly IAccountTypeRetriever retriever;
    readonly IDeploymentTargetTypeRegistry registry;
    readonly string accountId;

    public AccountTypeValidator(IAccountTypeRetriever retriever, IDeploymentTargetTypeRegistry registry, string accountId)
    {
        this.retriever = retriever;
        this.registry = registry;
        this.accountId = accountId;
    }

    public override ValidationResult Validate(ValidationContext<Endpoint> context)
    {
        var validateCoreAbstractStuff = base.Validate(context);

        if (accountId.IsNullOrEmpty()) return validateCoreAbstractStuff;

        var endpoint = context.InstanceToValidate;

        // Only step package endpoints carry a version, and the type-provider lookup gets null for
        // all others.
        var version = endpoint is StepPackageEndpoint sp ? sp.StepPackageVersion : null;

        var typeProvider = registry.GetTypeProviderById(endpoint.DeploymentTargetType.Id, version);
        var account = retriever.GetAccountType(accountId);

        // The list is built once so it serves both the membership test and the error message.
        var supportedTypes = typeProvider.SupportedAccountTypes.ToList();
        if (account != AccountType.None && !supportedTypes.Contains(account))
        {
            validateCoreAbstractStuff.Errors.Add(new ValidationFailure("AccountId",
                $"The account type '{account}' isn't supported for this endpoint. Supported account types are: {string.Join(", ", supportedTypes.Select(a => $"'{a}'"))}"));
        }

        return validateCoreAbstractStuff;
    }
}
