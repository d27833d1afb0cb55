/*
 * Models a deployment target defined by a step package, identified by a target type id and a
 * package version and configured with an inputs object. It contributes the inputs text and version
 * as two fixed-name variables. Related documents come from the stored id collection filtered to
 * account ids, plus the default worker pool when set. Cloning clones the inputs and copies the id
 * collection into a new one.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public partial class StepPackageEndpoint : Endpoint, IMayBeFromAStepPackage, IRunsOnAWorker, IDeepCloneable<StepPackageEndpoint>
    {
        /// <summary>
        /// Variable names under which the inputs and the target version are given out.
        /// </summary>
        public const string InputsVariable = "Octopus.StepPackages.DeploymentTargetInputs";
        public const string TargetVersionVariable = "Octopus.StepPackages.DeploymentTargetVersion";
        
        public StepPackageEndpoint()
        {
            // Starts with an empty collection, so GetRelatedDocuments can enumerate it on a new
            // instance.
            RelatedDocumentIds = new ReferenceCollection();
        }
        
        /// <summary>
        /// A new type is built on each read from the stored id and the empty Description.
        /// </summary>
        public override DeploymentTargetType DeploymentTargetType => new(DeploymentTargetTypeId, Description);
        public override string Description => string.Empty;
        public string DeploymentTargetTypeId { get; set; }
        
        /// <summary>
        /// The step package id is the same value as the target type id.
        /// </summary>
        public string StepPackageId => DeploymentTargetTypeId;
        public string StepPackageVersion { get; set; }
        public StepPackageInputs Inputs { get; set; }
        
        public ReferenceCollection RelatedDocumentIds { get; private set; }
        public string DefaultWorkerPoolId { get; set; }

        public override IEnumerable<(string RelatedDocumentId, DocumentType documentType)> GetRelatedDocuments()
        {
            // Only ids that SpaceAccount.LooksLikeAnAccountId accepts are reported, each as an
            // Account; every other id in the collection is skipped.
            foreach (var  accountId in RelatedDocumentIds.Where(SpaceAccount.LooksLikeAnAccountId))
                yield return (accountId, DocumentType.Account);
            
            if(!string.IsNullOrEmpty(DefaultWorkerPoolId))
                yield return (DefaultWorkerPoolId, DocumentType.WorkerPool);
        }
        
        public override IEnumerable<Variable> ContributeVariables()
        {
            // Inputs are given out as their ToString text, so Inputs must be set before variables
            // are gathered.
            yield return new Variable(InputsVariable, Inputs.ToString());
            yield return new Variable(TargetVersionVariable, StepPackageVersion);
        }
        
        protected StepPackageEndpoint(StepPackageEndpoint source) : base(source)
        {
            DeploymentTargetTypeId = source.DeploymentTargetTypeId;
            StepPackageVersion = source.StepPackageVersion;
            Inputs = source.Inputs?.DeepClone();
            // The collection expression builds a new collection, so changing the clone's ids
            // leaves the source's untouched; a null source collection stays null.
            RelatedDocumentIds = source.RelatedDocumentIds == null 
                ? null 
                : [.. source.RelatedDocumentIds];
            DefaultWorkerPoolId = source.DefaultWorkerPoolId;
        }
    
        public override StepPackageEndpoint DeepClone()
        {
            return new StepPackageEndpoint(this);
        }
    }
}
