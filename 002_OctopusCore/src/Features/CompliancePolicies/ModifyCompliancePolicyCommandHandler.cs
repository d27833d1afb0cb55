/*
 * Updates an existing compliance policy stored in Git and returns the saved result as a resource.
 * Handle checks the licence and loads the policy by slug at the resolved reference. It then
 * collects field validation failures, applies every command value to the loaded policy, and lints
 * the changed policy through the policy engine. Validation and lint failures are reported together
 * in one DomainValidationException. Only when there are none is the optional commit message set
 * and the policy written back through the document store.
 */
using System.Globalization;
using FluentValidation.Results;
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies;
public class ModifyCompliancePolicyCommandHandler : IHandleCommand<MessageContracts.ModifyCompliancePolicyCommand, MessageContracts.CompliancePolicyResource>
{
    readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
    readonly IGitRefResolver gitReferenceResolver;
    readonly IDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore;
    readonly ICompliancePolicyEngine compliancePolicyEngine;
    private readonly IGitTransactionMetadata gitTransactionMetadata;

    public ModifyCompliancePolicyCommandHandler(
        CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
        IGitRefResolver gitReferenceResolver,
        IDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore,
        ICompliancePolicyEngine compliancePolicyEngine,
        IGitTransactionMetadata gitTransactionMetadata)
    {
        this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        this.gitReferenceResolver = gitReferenceResolver;
        this.policiesDocumentStore = policiesDocumentStore;
        this.compliancePolicyEngine = compliancePolicyEngine;
        this.gitTransactionMetadata = gitTransactionMetadata;
    }

    public async Task<MessageContracts.CompliancePolicyResource> Handle(
        MessageContracts.ModifyCompliancePolicyCommand command,
        CancellationToken cancellationToken)
    {
        compliancePoliciesLicenseChecker.CheckAndThrow();

        var policy = await LoadPolicy(command.Slug, command.GitRef, cancellationToken);
        if (policy == null)
        {
            // Not-found is raised before any validation, so an unknown slug never reports field
            // errors.
            throw new EntityNotFoundException($"Compliance policy with slug '{command.Slug}' not found.");
        }

        // Validation reads only the command, so it can run before the policy is changed. Its
        // failures are held rather than thrown, so lint problems can be reported alongside them.
        var validationFailures = ValidatePolicyChange(command);

        ChangePolicyProperties(policy, command);

        // Linting runs on the already-changed policy, so the engine checks the new scope and
        // conditions Rego, not the stored ones.
        var lintingResults = await LintPolicy(policy, cancellationToken);

        // For example, a blank Name plus a scope lint error gives two failures, Name and
        // scopeRego, in one exception.
        var failures = validationFailures.Concat(lintingResults).ToList();
        if (failures.Any())
        {
            // Throwing here means Update is never reached, so the changes made to the in-memory
            // policy are not stored.
            throw new DomainValidationException(new ValidationResult(failures));
        }

        // A null ChangeDescription leaves the commit message unset; otherwise it is set before
        // Update is called.
        if (command.ChangeDescription != null)
        {
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
        }

        await policiesDocumentStore.Update(policy, cancellationToken);

        return policy.ToResource();
    }

    async Task<CompliancePolicy?> LoadPolicy(
        string slug,
        GitUnknownRef gitReference,
        CancellationToken cancellationToken)
    {
        var connectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var gitRef = await gitReferenceResolver.Resolve(connectionId, gitReference, cancellationToken);

        if (gitRef == null)
        {
            throw new ArgumentException("Cannot get compliance policy without a Git reference");
        }

        var identifier = new CompliancePolicyIdentifier(gitRef, slug);

        return await policiesDocumentStore.GetOrNullAsync(identifier, cancellationToken);
    }

    List<ValidationFailure> ValidatePolicyChange(MessageContracts.ModifyCompliancePolicyCommand command)
    {
        var validationFailures = new List<ValidationFailure>();
        if (string.IsNullOrWhiteSpace(command.Name))
        {
            validationFailures.Add(new ValidationFailure(nameof(command.Name), "The Name field is required."));
        }

        return validationFailures;
    }

    async Task<List<ValidationFailure>> LintPolicy(CompliancePolicy policy, CancellationToken cancellationToken)
    {
        // Failures are added only when the engine reports the policy as not passed, and a failed
        // result with both violation lists empty adds nothing. Messages are joined per section:
        // for example, scope violations "a" and "b" become "Scope Rego: a, b" under scopeRego.
        var validationFailures = new List<ValidationFailure>();
        var lintingResults = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);
        if (!lintingResults.Passed)
        {
            if (lintingResults.ScopeViolations.Any())
            {
                var messages = string.Join(", ", lintingResults.ScopeViolations.Select(v => v.Message));
                validationFailures.Add(new ValidationFailure("scopeRego", "Scope Rego: " + messages));
            }

            if (lintingResults.ConditionsViolations.Any())
            {
                var messages = string.Join(", ", lintingResults.ConditionsViolations.Select(v => v.Message));
                validationFailures.Add(new ValidationFailure("conditionsRego", "Conditions Rego: " + messages));
            }
        }

        return validationFailures;
    }

    void ChangePolicyProperties(CompliancePolicy policy, MessageContracts.ModifyCompliancePolicyCommand command)
    {
        // The violation action is parsed before any setter runs, so if Parse throws on the text,
        // the policy is left untouched.
        var action = CompliancePolicyViolationAction.Parse(command.ViolationAction, CultureInfo.InvariantCulture);

        // Name is applied even when blank; that case is reported by ValidatePolicyChange and stops
        // the save.
        policy.ChangeName(command.Name);
        policy.ChangeDescription(command.Description);
        policy.ChangeConditionsRego(command.ConditionsRego);
        policy.ChangeScopeRego(command.ScopeRego);
        policy.ChangeViolationAction(action);
        policy.ChangeViolationReason(command.ViolationReason);
    }
}
