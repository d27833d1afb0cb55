/*
 * Handles the Azure cloud service deployment action. It builds a start-script command that deploys
 * the server-side copy of the action's package. It also decides how Azure credentials reach the
 * deployment: when an account id variable is set, the base class contributes the account
 * variables. Otherwise the subscription id variable and a stored certificate configuration become
 * an in-memory Azure account, and that account contributes its variables instead.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Variables;
using CalvaDor.Orchestration.Calamari;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureCloudServiceActionHandler : AzurePackageActionHandlerBase
    {
        public AzureCloudServiceActionHandler(IScriptWorkspaceFactory workspaceFactory, IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, ILocalScriptRunner scriptRunner, IRelationalStore relationalStore, 
            IAzurePowerShellModuleConfiguration powerShellModuleConfiguration, ILocalCalamari localCalamari, ITaskContext taskContext, IExecuteCommand executeCommand) 
            : base(workspaceFactory, fileSystem, bundledPackageStore, scriptRunner, relationalStore, powerShellModuleConfiguration, localCalamari, taskContext, executeCommand)
        {
        }

        /// <summary>
        /// Passes the full path of the package as held on the server, together with the target
        /// manifest and precondition checks, to CommandFactory.
        /// </summary>
        protected override StartScriptCommand CreateStartScriptCommand(ActionCommand command, TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            return CommandFactory.DeployAzureCloudService(command.GetServerPackage().FullPath, targetManifest, preconditions);
        }

        protected override void ContributeAccountVariables(VariableCollection variables)
        {
            // An account id that is null, empty or only whitespace counts as absent and sends
            // control to the subscription id path.
            if (!string.IsNullOrWhiteSpace(variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Azure.AccountId)))
            {
                base.ContributeAccountVariables(variables);
            }
            else
            {
                ContributeLegacyVariables(variables);
            }
        }

        /// <summary>
        /// Throws ControlledFailureException when the subscription id is blank too. Otherwise it
        /// reads the configuration stored under 'certificate-azure' and builds an account from the
        /// subscription number and that certificate's thumbprint and data.
        /// </summary>
        private void ContributeLegacyVariables(VariableCollection variables)
        {
            // convert and inject the global legacy variables into the deployment
            var subscriptionid = variables.GetAfterConvertingToDictionarySlow(SpecialVariables.Action.Azure.SubscriptionId);
            if (string.IsNullOrWhiteSpace(subscriptionid)) throw new ControlledFailureException("Neither 'Octopus.Action.Azure.AccountId' nor 'Octopus.Action.Azure.SubscriptionId' variables are present.");
            // The transaction is used only to read the certificate configuration and is never
            // committed.
            using (var transaction = RelationalStore.BeginTransaction())
            {
                CertificateConfiguration certificateConfiguration = transaction.Load<CertificateConfiguration>("certificate-azure");
                // The account lives only in memory: it is not saved anywhere, only asked to write
                // its variables into the collection.
                Account account = new AzureAccount("azuresubscription-legacy")
                {
                    Name = "azuresubscription-legacy",
                    SubscriptionNumber = subscriptionid,
                    CertificateThumbprint = certificateConfiguration.Thumbprint,
                    CertificateBytes = certificateConfiguration.CertificateData
                };
                account.ContributeVariables(variables);
            }
        }
    }
}
