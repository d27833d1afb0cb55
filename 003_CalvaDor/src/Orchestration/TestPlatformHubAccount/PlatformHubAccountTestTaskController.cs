/*
 * Runs the TestPlatformHubAccount server task: inside a unit of work it loads the platform hub
 * account, creates a verifier for it and calls Verify on its details. For accounts whose details
 * support OpenID Connect, a token is first generated against a system space, logged, and written
 * into the details so that verification runs with it. Any exception thrown after the account is
 * loaded is rethrown as PlatformHubAccountTestException with a combined readable message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Accounts;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.ServerTasks;

namespace CalvaDor.Orchestration.TestPlatformHubAccount
{
    [TaskController("TestPlatformHubAccount", typeof(PlatformHubAccountTestTaskArguments))]
    public class PlatformHubAccountTestTaskController : ITaskController
    {
        readonly PlatformHubAccountTestTaskArguments arguments;
        readonly IAccountVerificationFactory factory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IOidcTokenGenerator oidcTokenGenerator;
        readonly ITaskLog taskLog;

        public PlatformHubAccountTestTaskController(PlatformHubAccountTestTaskArguments arguments,
            IAccountVerificationFactory factory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IOidcTokenGenerator oidcTokenGenerator,
            ITaskLog taskLog)
        {
            this.arguments = arguments;
            this.factory = factory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.taskLog = taskLog;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore, CancellationToken _) =>
                {
                    // This load sits outside the try, so its exceptions reach the caller
                    // unwrapped.
                    var account = await accountDocumentStore.GetAsync(arguments.AccountId, cancellationToken);

                    // The token is generated against a Space built here, with id, name and slug
                    // all set to system, rather than one that is loaded.
                    var system = new Space(SpaceIdExtensionMethods.ToSpaceId("system"), "system",
                        SpaceSlugExtensionMethods.ToSpaceSlug("system"), false);

                    try
                    {
                        var verifier = factory.Create(account);
                        taskLog.Info($"Verifying account type {account.Details.AccountType}");

                        if (account.Details is IOpenIdConnectAccountDetails details)
                        {
                            var context = new AccountTestOpenIdConnectContext(system, account);
                            var tokenGenerationResult = oidcTokenGenerator.GenerateOidcToken(context);

                            // A failed generation throws with the generator's error text, which
                            // the catch below wraps like any other failure.
                            if (!tokenGenerationResult.IsSuccess)
                                throw new Exception(tokenGenerationResult.ErrorString);

                            OpenIdTokenLogger.OpenIdConnectTokenLogger(taskLog, tokenGenerationResult.Value.Token);

                            // The token is stored before Verify, which is passed account.Details
                            // next.
                            details.Jwt = tokenGenerationResult.Value.Token;
                        }

                        await verifier.Verify(account.Details, cancellationToken);

                        taskLog.Info($"Account type {account.Details.AccountType} verified");
                    }
                    catch (Exception ex)
                    {
                        throw new PlatformHubAccountTestException(ex);
                    }
                }, cancellationToken, "PlatformHubAccountTestTaskController.Execute");
        }

        /// <summary>
        /// Exception whose message summarises why an account test failed; only the message is
        /// built, and the cause is not kept as InnerException.
        /// </summary>
        public class PlatformHubAccountTestException : Exception
        {
            public PlatformHubAccountTestException(Exception ex) : base(BuildMessage(ex))
            {
            }

            /// <summary>
            /// Builds "Unable to verify account:" and a newline. When the exception knowledge base
            /// recognises ex, it adds a known-issue description and an "Exception:" line. It then
            /// appends ex.Message and, if present, only the first inner exception's message.
            /// </summary>
            static string BuildMessage(Exception ex)
            {
                var builder = new System.Text.StringBuilder("Unable to verify account:");

                builder.AppendLine();

                if (Octopus.Shared.Diagnostics.ExceptionKnowledgeBase.Instance.TryMap(ex, out var errorInfo))
                {
                    builder.Append(errorInfo.ToDisplayString());
                    builder.AppendLine();
                    builder.AppendLine("Exception:");
                }

                builder.Append(ex.Message);

                if (ex.InnerException != null)
                {
                    builder.AppendLine();
                    builder.AppendLine("Inner Exception:");
                    builder.Append(ex.InnerException.Message);
                }

                return builder.ToString();
            }
        }
    }
}
