/*
 * Creates authentication tokens for the AI proxy from a stored signing key. Each CreateToken call
 * loads the key afresh in a system-scoped unit of work, picks the newest key that is registered
 * and not expired, and hands it to the token creator; nothing is cached between calls. When no key
 * qualifies, an error is logged inside the unit of work and an InvalidOperationException is thrown
 * after it, so no token is made without a key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.AI;
using Octopus.Core.Features.AI;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Persistence;
using Serilog;
using static Octopus.Core.Extensions.QueryableExtensionMethods;

namespace CalvaDor.AI
{
    public class ServerAIProxyTokenProvider : IAIProxyTokenProvider
    {
        private readonly IAIProxyAuthTokenCreator authTokenCreator;
        private readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
        private readonly ILogger logger;

        public ServerAIProxyTokenProvider(
            IAIProxyAuthTokenCreator authTokenCreator,
            ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
            ILogger logger)
        {
            this.authTokenCreator = authTokenCreator;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
            this.logger = logger;
        }

        public async Task<string> CreateToken(CancellationToken cancellationToken)
        {
            var aiSigningKey = await GetSigningKey(cancellationToken);
            return authTokenCreator.CreateAuthenticationToken(aiSigningKey);
        }

        private async Task<AIProxySigningKey> GetSigningKey(CancellationToken cancellationToken)
        {
            // Keys that have an Expired value or no RegistrationId are filtered out. The rest are
            // ordered by Created, newest first, so FirstOrDefaultAsync yields the newest: with two
            // qualifying keys created at different times, the later one is used.
            var signingKey = await unitOfWorkExecutorProvider
                .GetExecutor()
                .Execute<IDocumentStore<AIProxySigningKey, RegisteredSigningKeyId>, AIProxySigningKey?>(async (signingKeyStore, ct) =>
                    {
                        // Get the most recently created signing key that is registered and not expired
                        var activeKey = await signingKeyStore.Query()
                            .Where(x => x.Expired == null &&
                                        x.RegistrationId != null) // Only get keys that are registered with the proxy
                            .OrderByDescending(x => x.Created)
                            .FirstOrDefaultAsync(ct);

                        if (activeKey == null)
                        {
                            logger.Error(
                                "No registered AIProxy signing key found. Cannot create authenticated request. This typically means the AI proxy registration process has not completed successfully, or the signing key has expired. The server may need to re-register with the AI proxy service.");
                        }

                        return activeKey;
                    }, cancellationToken,
                    nameof(GetSigningKey));

            // The null check happens outside the executor, so the exception reaches CreateToken's
            // caller instead of a null key being returned.
            if (signingKey == null)
            {
                throw new InvalidOperationException(
                    "Cannot create AI request: No registered AIProxy signing key found. Ensure the AIProxy registration process has completed successfully.");
            }

            return signingKey;
        }
    }
}
