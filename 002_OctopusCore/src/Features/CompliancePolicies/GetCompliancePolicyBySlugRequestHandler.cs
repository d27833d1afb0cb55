/*
 * Fetches one compliance policy by slug at a given Git reference and returns it as a resource.
 * Handle checks the licence first. LoadPolicy then resolves the reference on a fixed platform hub
 * connection and looks the policy up by an identifier that pairs the resolved ref with the slug. A
 * missing policy becomes a not-found error rather than a null result.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies
{
    public class GetCompliancePolicyBySlugRequestHandler : IHandleRequest<MessageContracts.GetCompliancePolicyBySlugRequest, MessageContracts.CompliancePolicyResource>
    {
        readonly IReadOnlyDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore;
        private readonly IGitRefResolver gitReferenceResolver;
        private readonly CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker;

        public GetCompliancePolicyBySlugRequestHandler(
            IReadOnlyDocumentStore<CompliancePolicy, CompliancePolicyIdentifier> policiesDocumentStore,
            IGitRefResolver gitReferenceResolver,
            CompliancePoliciesLicenseChecker compliancePoliciesLicenseChecker)
        {
            this.policiesDocumentStore = policiesDocumentStore;
            this.gitReferenceResolver = gitReferenceResolver;
            this.compliancePoliciesLicenseChecker = compliancePoliciesLicenseChecker;
        }

        public async Task<MessageContracts.CompliancePolicyResource> Handle(
            MessageContracts.GetCompliancePolicyBySlugRequest request,
            CancellationToken cancellationToken)
        {
            compliancePoliciesLicenseChecker.CheckAndThrow();

            var policy = await LoadPolicy(request.Slug, request.GitRef, cancellationToken);

            // A null policy yields a null resource, so the single check below covers the
            // missing-policy case.
            var resource = policy?.ToResource();
            if (resource == null)
            {
                throw new EntityNotFoundException("Policy with slug '" + request.Slug + "' not found.");
            }

            return resource;
        }

        async Task<CompliancePolicy?> LoadPolicy(
            string slug,
            GitUnknownRef gitReference,
            CancellationToken cancellationToken)
        {
            var connectionId = "platformhubconnection".ToPlatformHubConnectionId();
            var gitRef = await gitReferenceResolver.Resolve(connectionId, gitReference, cancellationToken);

            // A reference that cannot be resolved is reported as an argument error, which is
            // distinct from the not-found error for an unknown slug.
            if (gitRef == null)
            {
                throw new ArgumentException("Cannot get policy without a Git reference");
            }

            // The lookup key pairs the resolved ref with the slug. A null result from
            // GetOrNullAsync flows back to Handle, which turns it into EntityNotFoundException.
            var identifier = new CompliancePolicyIdentifier(gitRef, slug);
            return await policiesDocumentStore.GetOrNullAsync(identifier, cancellationToken);
        }
    }
}
