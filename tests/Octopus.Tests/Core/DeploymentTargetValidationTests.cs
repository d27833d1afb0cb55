/*
 * Checks two refusals by the deployment target validator. One is for an account that cannot be
 * used in all of the target's environments. The other is for a target failing its FluentValidation
 * model rules, which is refused before any account is read. The fields hold substitutes that each
 * test stubs, and xUnit makes a new instance per test, so stubs do not leak between tests.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using TargetValidator = Octopus.Core.Features.Machines.DeploymentTargets.DeploymentTargetValidator;

namespace Octopus.Tests.Core;

public class DeploymentTargetValidationTests
{
    static readonly SpaceId Space = new("Spaces-1");
    readonly IDocumentStore<SpaceAccount, string> accounts = Substitute.For<IDocumentStore<SpaceAccount, string>>();
    readonly IValidator<DeploymentTarget> modelValidator = Substitute.For<IValidator<DeploymentTarget>>();

    /// <summary>
    /// Builds a target in the given environments whose endpoint names Accounts-1, with that account
    /// scoped only to Environments-1. It then runs a validator wired around the substitutes.
    /// </summary>
    Task Validate(params string[] targetEnvironments)
    {
        var account = new SpaceAccount(Space, new AccountId("Accounts-1"), "Azure", "azure", Substitute.For<AccountDetails>());
        account.ChangeEnvironmentIds([new DeploymentEnvironmentId("Environments-1")]);
        accounts.GetAsync("Accounts-1", Arg.Any<CancellationToken>()).Returns(account);
        var endpoints = Substitute.For<IEndpointService>();
        // Index 1 of the call arguments is the out parameter, so this reports Accounts-1 as the
        // endpoint's account.
        endpoints.TryGetAccountIds(Arg.Any<Endpoint>(), out Arg.Any<string[]>()).Returns(c => { c[1] = new[] { "Accounts-1" }; return true; });
        var registry = Substitute.For<IDeploymentTargetTypeRegistry>();
        // No target type providers are registered.
        registry.GetAllTypeProviders().Returns([]);

        var target = new DeploymentTarget(Space, new MachineId("Machines-1"), "web01", "web01", Substitute.For<Endpoint>());
        target.ChangeEnvironmentIds(targetEnvironments.Select(e => new DeploymentEnvironmentId(e)).ToArray());
        return new TargetValidator(accounts, Substitute.For<IDocumentStore<Tenant, string>>(), Substitute.For<IDocumentStore<Octopus.Core.Model.Certificate, string>>(),
                endpoints, Substitute.For<Octopus.Core.Validation.IAccountTypeRetriever>(), registry, null!,
                new Octopus.Core.Validation.StepPackageEndpointValidator(Substitute.For<Octopus.Core.Validation.IStepPackageInputsValidator>()),
                modelValidator, Substitute.For<IReadOnlyDocumentStore<Proxy, string>>(), Substitute.For<IDeprecation<AzureCloudServiceDeprecationContext>>())
            .Validate(target, CancellationToken.None);
    }

    [Fact]
    public async Task Target_is_refused_an_account_that_is_not_available_in_every_one_of_its_environments()
    {
        modelValidator.ValidateAsync(Arg.Any<DeploymentTarget>(), Arg.Any<CancellationToken>()).Returns(new ValidationResult());

        // Environments-2 is not among the account's environments, so the account is refused for
        // this target.
        var refusal = await Assert.ThrowsAsync<DomainException>(() => Validate("Environments-1", "Environments-2"));

        Assert.Contains("not available in all of the environments", refusal.Message);
    }

    [Fact]
    public async Task Target_failing_its_model_rules_is_refused_before_any_account_is_read()
    {
        // A single failing rule is enough to refuse the target.
        modelValidator.ValidateAsync(Arg.Any<DeploymentTarget>(), Arg.Any<CancellationToken>()).Returns(new ValidationResult([new ValidationFailure("Name", "Name is required")]));

        await Assert.ThrowsAsync<DomainValidationException>(() => Validate("Environments-1"));
        // Model rules are checked first, so the account store is never queried.
        await accounts.DidNotReceiveWithAnyArgs().GetAsync(default!, default);
    }
}
