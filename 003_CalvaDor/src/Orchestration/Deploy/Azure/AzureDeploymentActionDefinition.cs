/*
 * Defines the Azure cloud service action type: its type key, display text, single-machine
 * selection, empty defaults and the properties a step must supply. At deployment time
 * CreateStartMessage needs an acquired package. It loads the stored Azure certificate, decrypts it
 * with the master key, and passes its thumbprint and base64 bytes as variables in a package deploy
 * command.
 */
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Package;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Util;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Azure
{
    public class AzureDeploymentActionDefinition : IDeploymentActionDefinition 
    {
        /// <summary>
        /// Constant type key, also assigned to ActionType in the constructor.
        /// </summary>
        public const string ActionTypeName = "Octopus.Azure";

        private readonly IDocumentStore store;
        private readonly IMasterKeyEncryption encryption;

        public AzureDeploymentActionDefinition(IDocumentStore store, IMasterKeyEncryption encryption)
        {
            this.store = store;
            this.encryption = encryption;
            ActionType = ActionTypeName;
            DisplayName = "Deploy Windows Azure Services";
            Description = "Deploy and configure Windows Azure cloud service packages.";
        }

        public string ActionType { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public MachineSelection MachineSelection
        {
            // Each Azure action runs on a single machine.
            get { return MachineSelection.Single; }
        }

        public IDictionary<string, string> GetDefaultProperties()
        {
            return new Dictionary<string, string>();
        }

        public IDeploymentActionValidator GetValidator()
        {
            // Each Require pairs a special variable name with the message shown when that value is
            // missing. The calls chain, so the returned validator checks all six.
            return new DeploymentActionValidator()
                .Require(SpecialVariables.Action.Package.NuGetPackageId, "Please provide a value for the NuGet package ID")
                .Require(SpecialVariables.Action.Package.NuGetFeedId, "Please select the NuGet feed that this package will be downloaded from")
                .Require(SpecialVariables.Action.Azure.CloudServiceName, "Please supply a cloud service name")
                .Require(SpecialVariables.Action.Azure.Slot, "Please supply a slot")
                .Require(SpecialVariables.Action.Azure.SubscriptionId, "Please supply a subscription")
                .Require(SpecialVariables.Action.Azure.StorageAccountName, "Please supply a storage account");

        }

        public StartDeploymentActionCommand CreateStartMessage(LoggerReference logger, string deploymentId, string deploymentActionId, string machineId, PackageMetadata package)
        {
            // A null package means acquisition has not happened, and Azure steps cannot start
            // without it.
            if (package == null)
            {
                throw new InvalidOperationException("Azure steps require packages to have been acquired before starting.");
            }

            Certificate certificate;
            byte[] plainCertificateBytes;

            using (var session = store.SafeOpenSession())
            {
                // The certificate lives under the fixed id Certificate.AzureId, so the same
                // certificate is used for every Azure deployment.
                certificate = session.Load<Certificate>(Certificate.AzureId);
                // The stored certificate bytes are encrypted; ToPlaintext turns them back into raw
                // bytes so they can be sent with the command.
                plainCertificateBytes = encryption.ToPlaintext(certificate.CertificateBytes);

                var variables = new VariableDictionary();

                // true.ToString() stores the flag as the string "True".
                variables.Set(SpecialVariables.Action.IsAzureDeployment, true.ToString());
                variables.Set(SpecialVariables.Action.Azure.CertificateThumbprint, certificate.Thumbprint);
                // Base64 turns the binary certificate into a string, since variable values are
                // strings.
                variables.Set(SpecialVariables.Action.Azure.CertificateBytes, Convert.ToBase64String(plainCertificateBytes));

                // The command is built inside the using block, so the session is disposed after
                // the return value is created.
                return new StartDeployPackageActionCommand(logger, deploymentId, deploymentActionId, package, machineId, variables);
            }
        }
    }
}
