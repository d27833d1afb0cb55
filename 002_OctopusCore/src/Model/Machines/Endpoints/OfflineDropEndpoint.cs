/*
 * Models an offline drop target, which writes deployments to a destination rather than to a live
 * agent. It keeps the destination, a password for sensitive variables and two directories, and
 * uses the destination to build its Description. It reports no related documents and contributes
 * no variables. Cloning clones the destination and target type and copies the remaining fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class OfflineDropEndpoint: Endpoint, IDeepCloneable<OfflineDropEndpoint>
    {
        public static readonly DeploymentTargetType OfflineDropDeploymentTargetType =  new DeploymentTargetType("OfflineDrop", "Offline Drop");

        /// <summary>
        /// Initialised to the shared static instance; the copy constructor replaces it with a clone
        /// of the source's.
        /// </summary>
        public override DeploymentTargetType DeploymentTargetType { get; } =  OfflineDropDeploymentTargetType;

        public OfflineDropEndpoint()
        {
            // Gives a default destination so that Description can read DestinationType without a
            // null check on creation.
            Destination = new OfflineDropDestination();
        }


        public OfflineDropDestination Destination { get; set; }

        /// <summary>
        /// An Artifact destination shows "(artifact)"; any other kind shows the folder path, or
        /// "unknown" when the path is null.
        /// </summary>
        public override string Description => Destination.DestinationType switch
        {
            Resources.Endpoints.OfflineDropDestinationType.Artifact => "(artifact)",
            _ => Destination.DropFolderPath ?? "unknown"
        };

        /// <summary>
        /// The password to encrypt sensitive variables with
        /// </summary>
        public SensitiveString SensitiveVariablesEncryptionPassword { get; set; }

        /// <summary>
        /// The directory where another Octopus instance will deploy the package to.
        /// </summary>
        public string ApplicationsDirectory { get; set; }

        public string OctopusWorkingDirectory { get; set; }

        public override string ToString()
        {
            return Description;
        }

        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Yields nothing, so this target references no other documents.
            yield break;
        }

        public override IEnumerable<Variable> ContributeVariables()
        {
            yield break;
        }
        
        protected OfflineDropEndpoint(OfflineDropEndpoint source) : base(source)
        {
            // A getter-only auto property can still be assigned in a constructor, which lets a
            // clone hold its own target type instance.
            DeploymentTargetType = source.DeploymentTargetType?.DeepClone();
            Destination = source.Destination?.DeepClone();
            // The SensitiveString reference is assigned directly, not cloned.
            SensitiveVariablesEncryptionPassword = source.SensitiveVariablesEncryptionPassword;
            ApplicationsDirectory = source.ApplicationsDirectory;
            OctopusWorkingDirectory = source.OctopusWorkingDirectory;
        }

        public override OfflineDropEndpoint DeepClone()
        {
            return new OfflineDropEndpoint(this);
        }
    }
}
