/*
 * Creates a compliance policy as a document in a Git reference. Handle checks the license,
 * resolves the reference through a fixed connection id, optionally sets the commit message, and
 * rejects the command if any policy already in that reference uses its slug, ignoring case.
 * SaveCompliancePolicy then builds the policy, checks the slug's characters, lints the scope and
 * conditions Rego through the policy engine, and only after both pass adds the document and reads
 * it back for the returned resource. Validation problems surface as DomainValidationException,
 * while a duplicate slug or an unresolved reference raises DomainException.
 */
using FluentValidation.Results;
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CompliancePolicies;

public class CreateCompliancePolicyCommandHandler :
    IHandleCommand<
        MessageContracts.CreateCompliancePolicyCommand,
        MessageContracts.CompliancePolicyResource>
{
    readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;
    readonly IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> compliancePolicyQuery;
    readonly IGitRefResolver gitReferenceResolver;
    readonly IDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> compliancePolicyDocumentStore;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    /// <summary>
    /// Reference resolution and the existing-policy query both use this one connection id, whatever
    /// the command holds.
    /// </summary>
    readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
    readonly ICompliancePolicyEngine compliancePolicyEngine;

    public CreateCompliancePolicyCommandHandler(IGitRefResolver gitReferenceResolver,
        IDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> compliancePolicyDocumentStore,
        IGitTransactionMetadata gitTransactionMetadata, CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
        IReadOnlyGitDocumentQuery<CompliancePolicy, CompliancePolicyIdentifier> compliancePolicyQuery,
        ICompliancePolicyEngine compliancePolicyEngine)
    {
        this.gitReferenceResolver = gitReferenceResolver;
        this.compliancePolicyDocumentStore = compliancePolicyDocumentStore;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        this.compliancePolicyQuery = compliancePolicyQuery;
        this.compliancePolicyEngine = compliancePolicyEngine;
    }

    public async Task<MessageContracts.CompliancePolicyResource> Handle(
        MessageContracts.CreateCompliancePolicyCommand command,
        CancellationToken cancellationToken)
    {
        // Runs first, before any Git reference is resolved or any document is queried.
        compliancePoliciesLicenseChecker.CheckAndThrow();

        var gitReference = await ResolveGitReference(command.GitRef, cancellationToken);

        // Set on the shared transaction metadata before the store's Add call; with a null
        // ChangeDescription nothing is set here.
        if (command.ChangeDescription is not null) 
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
        
        var existingCompliancePolicySlugs = await LoadExistingCompliancePolicySlugs(gitReference, cancellationToken);
        // The command slug and stored slugs are compared ignoring case, so the check does not
        // depend on how existing slugs are cased. File-name slugs
        // from broken files are always lower case.
        if(existingCompliancePolicySlugs.Contains(command.Slug, StringComparer.OrdinalIgnoreCase))
        {
            throw new DomainException($"A compliance policy with the slug '{command.Slug}' already exists in the specified Git reference '{gitReference}'.");
        }

        // The resource comes from the document read back after Add, not straight from the command.
        return (await SaveCompliancePolicy(command, gitReference, cancellationToken)).ToResource();
    }
    
    async Task<CalvaDor.MessageContracts.Git.GitRef> ResolveGitReference(CalvaDor.MessageContracts.Git.GitUnknownRef? gitRef, CancellationToken cancellationToken)
    {
        // A null result becomes a DomainException, so the caller always receives a non-null
        // reference.
        var resolvedGitRef = await gitReferenceResolver.Resolve(platformHubConnectionId, gitRef, cancellationToken);
        
        if (resolvedGitRef is null)
            throw new DomainException("Cannot add a process template without a Git reference.");
        
        return resolvedGitRef;
    }
    
    async Task<CompliancePolicy> SaveCompliancePolicy(MessageContracts.CreateCompliancePolicyCommand command, CalvaDor.MessageContracts.Git.GitRef gitReference, CancellationToken cancellationToken)
    {
        var identifier = new CompliancePolicyIdentifier(gitReference, command.Slug);
        // Parsing with the invariant culture keeps the result independent of the server's locale.
        var violationAction = CompliancePolicyViolationAction.Parse(command.ViolationAction, System.Globalization.CultureInfo.InvariantCulture);
        var template = new CompliancePolicy(
            identifier,
            command.Name,
            command.Slug,
            command.Description,
            violationAction,
            new CompliancePolicyScope(command.ScopeRego),
            new CompliancePolicyConditions(command.ConditionsRego),
            command.ViolationReason);

        // The policy object already exists here, but nothing is stored until the slug checks and
        // linting both return no failures; a bad slug throws before the engine is called, so
        // linting is skipped.
        var initialValidationFailures = ValidateSlugForPackageName(command);
        if (initialValidationFailures.Any())
            throw new DomainValidationException(new ValidationResult(initialValidationFailures));

        var linterFailures = await LintPolicy(template, cancellationToken);
        if (linterFailures.Any())
            throw new DomainValidationException(new ValidationResult(linterFailures));

        await compliancePolicyDocumentStore.Add(template, cancellationToken);
        return await compliancePolicyDocumentStore.GetAsync(template.Id, cancellationToken);
    }
    
    static List<ValidationFailure> ValidateSlugForPackageName(MessageContracts.CreateCompliancePolicyCommand command)
    {
        var failures = new List<ValidationFailure>();

        // Returns at once with a single failure, which also keeps Slug[0] below from being read on
        // an empty string.
        if (string.IsNullOrWhiteSpace(command.Slug))
        {
            failures.Add(new ValidationFailure(nameof(command.Slug), "The slug must not be empty."));
            return failures;
        }

        // This check and the next are independent, so both can be reported: "1-a" gives two
        // failures, "1a" only this one and "a-b" only the next. char.IsLetter accepts any Unicode
        // letter, not only ASCII.
        if (!char.IsLetter(command.Slug[0]))
        {
            failures.Add(new ValidationFailure(nameof(command.Slug), "The slug for a policy must start with a letter."));
        }

        if (!command.Slug.All(c => char.IsLetterOrDigit(c) || c == '_'))
        {
            failures.Add(new ValidationFailure(nameof(command.Slug), "The slug for a policy must only contain letters, digits, and underscores."));
        }

        return failures;
    }
    

    async Task<List<ValidationFailure>> LintPolicy(CompliancePolicy policy, CancellationToken cancellationToken)
    {
        var validationFailures = new List<ValidationFailure>();

        // Failures are collected only when the result did not pass. Each violated part adds one
        // failure with its messages joined by commas: scope violations "x" and "y" give "Scope
        // Rego: x, y" under scopeRego.
        var result = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);
        if (!result.Passed)
        {
            if (result.ScopeViolations.Any())
            {
                var message = string.Join(", ", result.ScopeViolations.Select(v => v.Message));
                validationFailures.Add(new ValidationFailure("scopeRego", "Scope Rego: " + message));
            }

            if (result.ConditionsViolations.Any())
            {
                var message = string.Join(", ", result.ConditionsViolations.Select(v => v.Message));
                validationFailures.Add(new ValidationFailure("conditionsRego", "Conditions Rego: " + message));
            }
        }

        return validationFailures;
    }
    
    /// <summary>
    /// Slugs are gathered from every policy in the reference to detect duplicates.
    /// </summary>
    async Task<HashSet<string>> LoadExistingCompliancePolicySlugs(CalvaDor.MessageContracts.Git.GitRef gitReference, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> compliancePolicySlugs;
        
        try
        {
            var existingCompliancePolicies = await compliancePolicyQuery.QueryAsync(platformHubConnectionId, gitReference, cancellationToken);
            compliancePolicySlugs = existingCompliancePolicies.Select(pt => pt.Slug).ToList();
        }
        catch (ProcessTemplateOclFileException<CompliancePolicy> ex)
        {
            // When some files fail to load, the slugs of the policies that did load are kept and
            // each broken file adds its bare name in lower case, so a matching slug still counts
            // as taken.
            var fileNames = ex.Exceptions.Select(e => e.FileInfo.BareName.ToLower()).ToList();
            compliancePolicySlugs = ex.ProcessTemplates.Select(p => p.Slug).Concat(fileNames).ToList();
        }

        // Duplicates collapse here; the set uses the default case-sensitive comparer, leaving
        // case-insensitive matching to the caller's Contains call.
        return compliancePolicySlugs.ToHashSet();
    }
}
