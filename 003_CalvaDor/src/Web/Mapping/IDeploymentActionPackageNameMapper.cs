/*
 * Converts deployment action packages between resource and model form, always within a given
 * project. MapToIds turns resources into models and MapToNames turns models back into resources.
 * Each direction has a single-item overload and a collection overload that returns an IList.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Mapping
{
    public interface IDeploymentActionPackageNameMapper
    {
        DeploymentActionPackage MapToIds(string projectId, DeploymentActionPackageResource deploymentActionPackageResource);
        IList<DeploymentActionPackage> MapToIds(string projectId, IEnumerable<DeploymentActionPackageResource> deploymentActionPackageResources);
        DeploymentActionPackageResource MapToNames(string projectId, DeploymentActionPackage model);
        IList<DeploymentActionPackageResource> MapToNames(string projectId, IEnumerable<DeploymentActionPackage> models);
    }
}
