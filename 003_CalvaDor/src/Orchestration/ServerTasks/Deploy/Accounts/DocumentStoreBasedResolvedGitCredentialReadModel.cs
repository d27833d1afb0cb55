/*
 * Produces a username and password for each distinct repository URL from the space's Git
 * credentials. All SpaceGitCredential documents are loaded once and handed to a selector factory.
 * Each URL is then matched to its most selective credential, converted, and asked for a write
 * credential. The per-URL lookups run concurrently and are joined with Task.WhenAll. A URL with no
 * match, or whose match yields no write credential, makes the whole call fail with
 * ControlledActionFailedException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class DocumentStoreBasedResolvedGitCredentialReadModel : IResolvedGitCredentialsReadModel
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public DocumentStoreBasedResolvedGitCredentialReadModel(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Gives one GitCredentialReadModel per distinct URL, or throws. It never returns a partial
        /// set.
        /// </summary>
        public async Task<IReadOnlyCollection<GitCredentialReadModel>> ResolveGitCredentials(IReadOnlyCollection<System.Uri> repositoryUrls, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(
                async (IDocumentStore<SpaceGitCredential, string> store,
                        SpaceGitCredentialSelector.Factory selectorFactory,
                        IGitRepositoryCredentialConverter credentialConverter,
                        CancellationToken ct) =>
                {
                    // Loads every credential once, so the selector can match each URL in memory
                    // rather than query the store per URL.
                    var existingCredentials = await store.Query().ToListAsync(ct);
                    var selector = selectorFactory(existingCredentials);
                    // ToHashSet drops duplicate URLs, so two equal Uri values yield a single
                    // model. If any one URL's task throws, awaiting WhenAll rethrows and no
                    // results come back.
                    return await Task.WhenAll(
                        repositoryUrls.ToHashSet()
                            .Select(async m =>
                            {
                                // The name returned with the credential becomes the name on the
                                // read model.
                                var (credential, name) = selector.GetMostSelectiveMatchingCredential(m);
                                if (credential is not null)
                                {
                                    var gitRepositoryAccessCredential = credentialConverter.Convert(credential);
                                    // A null here is treated exactly like having no matching
                                    // credential and ends in the exception below.
                                    var repositoryUsernameAndPassword = await gitRepositoryAccessCredential.GetWriteCredential(m, ct);
                                    if (repositoryUsernameAndPassword is not null)
                                    {
                                        return new GitCredentialReadModel(
                                            name,
                                            m,
                                            repositoryUsernameAndPassword.Username,
                                            repositoryUsernameAndPassword.Password.ToSensitiveString()
                                        );
                                    }
                                }

                                // Reached in two cases: when no credential matches the URL, and
                                // when the matched credential gives no write credential.
                                throw new ControlledActionFailedException($"Could not find a Git Credential associated with {m}. To associate a Git Credential with this repository, add the repository URL to a Git Credential Allow List.");
                            }));
                },
                cancellationToken,
                nameof(ResolveGitCredentials)
            );
        }
    }
}
