/*
 * Verifies a stored Azure account as a server task. It loads the account by ID in a read
 * transaction, picks a check by account type, and makes one listing call with a client built from
 * the account. Success only writes log lines. Any failure raised inside the try, including an
 * unsupported account type, is rethrown as AzureAccountTestException. That exception's message
 * adds a knowledge-base interpretation when one is found, plus one level of inner-exception
 * message.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Azure.Management.Resources;
using Microsoft.Azure.Management.Resources.Models;
using Microsoft.WindowsAzure.Management.Compute;
using Nevermore;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Diagnostics.KnowledgeBase;
using Octopus.Core.Tasks;
using Octopus.Worker.Azure;

namespace CalvaDor.Orchestration.TestAccount
{
    public class AzureAccountTestTaskArguments
	{
        public AzureAccountTestTaskArguments(string accountId)
		{
			AccountId = accountId;
		}

		public string AccountId { get; }
    }

	[TaskController("TestAzureAccount", typeof (AzureAccountTestTaskArguments))]
	public class AzureAccountTestTaskController : ITaskController
	{
		readonly AzureAccountTestTaskArguments arguments;
        readonly IRelationalStore store;
        readonly ILog log = Log.Octopus();

		public AzureAccountTestTaskController(AzureAccountTestTaskArguments arguments, IRelationalStore store)
		{
			this.arguments = arguments;
			this.store = store;
		}

		public void Execute()
		{
			using (var transaction = store.BeginTransaction(RetriableOperation.Read, nameof(AzureAccountTestTaskController)))
			{
				// Loading sits outside the try, so an error raised while loading is not rewrapped.
				var account = transaction.Load<Account>(arguments.AccountId);

				try
				{
					if (account.AccountType == AccountType.AzureSubscription)
					{
						VerifyAzureSubscriptionAccount(account as AzureAccount);
					}
					else if (account.AccountType == AccountType.AzureServicePrincipal)
					{
						VerifyAzureServicePrincipalAccount(account as AzureServicePrincipalAccount);
					}
					else
					{
						// This throw is caught just below and rewrapped like any other failure.
						throw new ActivityFailedException($"The account type {account.AccountType} could not be verified.");
					}
				}
				catch (Exception ex)
				{
					throw new AzureAccountTestException(ex);
				}
			}
		}

		public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

		public class AzureAccountTestException : Exception
		{
			public AzureAccountTestException(Exception ex) 
				: base(BuildMessage(ex))
			{
			}

			/// <summary>
			/// The message layout is a header line, then the knowledge-base entry and an
			/// "Exception:" label when an interpretation exists, then the exception message. Last
			/// comes "Inner Exception:" with only the direct inner exception's message; deeper
			/// inner exceptions are left out.
			/// </summary>
			static string BuildMessage(Exception ex)
			{
				var message = new StringBuilder("Unable to verify Azure Account:");
				message.AppendLine();

				ExceptionKnowledgeBaseEntry entry;
				if (ExceptionKnowledgeBase.TryInterpret(ex, out entry))
				{
					message.Append(entry);
					message.AppendLine();
					message.AppendLine("Exception:");
				}

				message.Append(ex.Message);

				if (ex.InnerException != null)
				{
					message.AppendLine();
					message.AppendLine("Inner Exception:");
					message.Append(ex.InnerException.Message);
				}

				return message.ToString();
			}
		}

		void VerifyAzureSubscriptionAccount(AzureAccount account)
		{	
			using (var client = account.CreateComputeManagementClient())
			{
				log.Info("Verifying Azure account credentials");

				// The returned list is ignored. What matters is whether the call completes with
				// these credentials.
				client.HostedServices.List();

				log.Info("Account verified");
			}
		}

		void VerifyAzureServicePrincipalAccount(AzureServicePrincipalAccount account)
		{
			using (var client = account.CreateResourceManagementClient())
			{
				log.Info("Verifying Azure service principal credentials");

				// As with hosted services, the resource group list is discarded; the call itself
				// is the check.
				client.ResourceGroups.List();

				log.Info("Account verified");
			}
		}
	}
}
