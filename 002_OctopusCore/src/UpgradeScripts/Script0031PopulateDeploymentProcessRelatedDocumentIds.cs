/*
 * For each deployment process JSON document, gathers the IDs found in every action's Environments
 * and Channels. It also passes the base class a select over the DeploymentProcess table and an
 * update that writes RelatedDocumentIds by Id.
 */
using System.Collections.Generic;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0031PopulateDeploymentProcessRelatedDocumentIds : RelatedDocumentIdPopulator
    {
        private const string SelectQuery = "SELECT Id, JSON FROM [dbo].[DeploymentProcess]";
        private const string UpdateQuery = "UPDATE [dbo].[DeploymentProcess] SET RelatedDocumentIds=@RelatedDocumentIds WHERE Id=@Id;";
        
        public Script0031PopulateDeploymentProcessRelatedDocumentIds() : base(SelectQuery, UpdateQuery)
        {
        }
        
        protected override ICollection<string> GetRelatedDocumentIds(dynamic jsonObject)
        {
            // The ReferenceCollection is returned as the ICollection<string> of IDs for this one
            // document.
            var returnCollection = new ReferenceCollection();

            foreach (var step in jsonObject.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // Environments and Channels go into the same collection, so both kinds of ID
                    // end up in one RelatedDocumentIds value.
                    AddRelatedDocuments(returnCollection, action.Environments);
                    AddRelatedDocuments(returnCollection, action.Channels);
                }
            }

            return returnCollection;
        }
    }
}
