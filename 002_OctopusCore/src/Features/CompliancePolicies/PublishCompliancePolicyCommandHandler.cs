/*
 * Publishes a new version of a compliance policy that is read from Git. After the license check,
 * the policy is loaded at a resolved Git reference and linted by the policy engine. The requested
 * version string must also be greater than every version already stored for the slug. Only after
 * those checks pass is an id allocated and the version document added, carrying the resolved
 * target and the current local time. Any failure before Add leaves the version store untouched,
 * and the response is built by reading the stored version back by id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.CompliancePolicies;

public class PublishCompliancePolicyCommandHandler(IReadOnlyDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore,
    IGitRefResolver gitReferenceResolver,
    CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker,
    ICompliancePolicyEngine compliancePolicyEngine,
    Time.IClock clock,
    IDocumentStore<CompliancePolicyVersion, CompliancePolicyVersionId> policyVersionsDocumentStore,
    IIdAllocator idAllocator)
    : IHandleCommand<MessageContracts.PublishCompliancePolicyCommand, MessageContracts.CompliancePolicyVersionResource>
{
    public async Task<MessageContracts.CompliancePolicyVersionResource> Handle(
        MessageContracts.PublishCompliancePolicyCommand command, CancellationToken cancellationToken)
    {
        compliancePoliciesLicenseChecker.CheckAndThrow();
        
        // Publish returns only the new id; BuildResponse fetches the stored document to produce
        // the resource.
        var versionId = await Publish(command, cancellationToken);

        return await BuildResponse(versionId, cancellationToken);
    }

    private async Task<CompliancePolicyVersionId> Publish(MessageContracts.PublishCompliancePolicyCommand command, CancellationToken cancellationToken)
    {
        // Lint and version checks run before id allocation, so a rejected publish allocates no id.
        var (policy, gitReference) = await LoadPolicy(command.Slug, command.GitRef, cancellationToken);
        
        await LintPolicyOrThrow(policy, cancellationToken);

        await ValidateNewVersion(command.Slug, command.Version, cancellationToken);
        
        var versionId = await idAllocator.AllocateIdAsync<CompliancePolicyVersion, CompliancePolicyVersionId>(cancellationToken);
        // The resolved reference's Target is stored, not the ref as the command gave it.
        var version = policy.Publish(command.Version, clock.GetLocalTime(), gitReference.Target, versionId);

        await policyVersionsDocumentStore.Add(version, cancellationToken);

        return version.Id;
    }

    private async Task<(CompliancePolicy, Octopus.Git.Repositories.References.GitRepositoryReference)> LoadPolicy(string slug,
        GitUnknownRef gitReference, CancellationToken cancellationToken)
    {
        // For now, assume all commands reference the default platform hub
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        // The command's GitUnknownRef is resolved to a fully qualified reference. Its Reference
        // part, paired with the slug, keys the policy lookup that follows.
        var resolvedGitReference = await gitReferenceResolver.ResolveFullyQualified(platformHubConnectionId, gitReference, cancellationToken);
        
        var policy = await policiesDocumentStore.GetAsync(new CompliancePolicyIdentifier(resolvedGitReference.Reference, slug), cancellationToken);

        return (policy, resolvedGitReference);
    }
    
    private async Task LintPolicyOrThrow(CompliancePolicy policy, CancellationToken cancellationToken)
    {
        var lintingResult = await compliancePolicyEngine.Lint(policy.ForLinting(), cancellationToken);

        if (lintingResult.Passed)
        {
            return;
        }
        
        // Each category yields at most one failure, which joins all of its messages with ", ". For
        // example, scope violations "a" and "b" with no condition violations give a single "Scope"
        // failure reading "a, b".
        var allFailures = CollectFailures("Scope", lintingResult.ScopeViolations)
            .Concat(CollectFailures("Conditions", lintingResult.ConditionsViolations));
        
        var validationResult = new ValidationResult(allFailures);
        // This is reached whenever Passed is false, even if both violation arrays are empty; in
        // that case the ValidationResult holds no failures.
        throw new DomainValidationException(validationResult);
        
        static IEnumerable<ValidationFailure> CollectFailures(string name, CompliancePolicyLintingResult.Violation[] violations)
        {
            if (violations.Length == 0)
            {
                yield break;
            }
            
            yield return new ValidationFailure(name, string.Join(", ", violations.Select(v => v.Message)));
        }
    }
    
    private async Task ValidateNewVersion(string slug, string version, CancellationToken cancellationToken)
    {
        // Every stored version string for the slug is parsed as a SemanticVersion so the
        // comparison is semantic rather than textual.
        var versions = await policyVersionsDocumentStore.Query()
            .Where(v => v.PolicySlug == slug)
            .Select(v => new SemanticVersion(v.Version))
            .ToArrayAsync(cancellationToken);

        // With no prior versions, the requested string is accepted here without being parsed.
        if (versions.Length > 0)
        {
            var highestVersion = versions.OrderDescending().First();
            var newVersion = new SemanticVersion(version);

            // If the highest stored version is 1.2.0, a request for 1.2.0 or 1.1.9 throws
            // DomainException, while 1.2.1 passes.
            if (newVersion <= highestVersion)
            {
                throw new DomainException(
                    $"Unable to publish version '{newVersion}', to publish a version it must be newer than the latest published version '{highestVersion}'");
            }
        }
        
    }

    private async Task<MessageContracts.CompliancePolicyVersionResource> BuildResponse(CompliancePolicyVersionId versionId,
        CancellationToken cancellationToken)
    {
        var version = await policyVersionsDocumentStore.GetAsync(versionId, cancellationToken);

        return version.ToResource();
    }
}
