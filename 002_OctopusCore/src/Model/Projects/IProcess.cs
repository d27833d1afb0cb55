/*
 * A full process that combines resolved steps, ordered elements, template usages, versioning, an
 * owner and related documents. It adds V1 views of steps and actions, removal of template usages,
 * and the id of its project.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public interface IProcess : IHaveResolvedSteps, IHaveOrderedProcessElements, IIncrementVersion, IHaveOwnerId, IRelatedDocuments, ICanChangeSpace    
    {
        IReadOnlyList<DeploymentStep> GetV1Steps();
        IReadOnlyList<DeploymentAction> GetAllV1Actions();
        void AddProcessTemplateUsages(IEnumerable<ProcessTemplateUsage> processTemplateUsages);
        void RemoveProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage);
        ProjectId GetProjectId();
    }
}
