/*
 * Second version of the database runbook environments request. It requires ProjectId as a
 * non-nullable value set by the constructor, alongside the space and runbook Id. The response
 * carries BaseEnvironmentV2Resource items instead of EnvironmentResource, so callers of the first
 * version get a different resource shape.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Environments.MessageContracts;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    [MessageContract]
    public class GetRunbookEnvironmentsInDatabaseRequestV2 : IRequest<GetRunbookEnvironmentsInDatabaseRequestV2, GetRunbookEnvironmentsInDatabaseResponseV2>, ISpaceScoped
    {
        protected GetRunbookEnvironmentsInDatabaseRequestV2()
        {
        }

        /// <summary>
        /// Parameter order is space, project, runbook; the runbook identifier is stored in Id.
        /// </summary>
        public GetRunbookEnvironmentsInDatabaseRequestV2(SpaceId spaceId, ProjectId projectId, RunbookId id)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Unlike the first version, the project is required here and cannot be null.
        /// </summary>
        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public RunbookId Id { get; set; }
    }

    [MessageContract]
    public class GetRunbookEnvironmentsInDatabaseResponseV2
    {
        protected GetRunbookEnvironmentsInDatabaseResponseV2()
        {
        }

        public GetRunbookEnvironmentsInDatabaseResponseV2(IReadOnlyCollection<BaseEnvironmentV2Resource> environments)
        {
            Environments = environments;
        }

        [Required]
        public IReadOnlyCollection<BaseEnvironmentV2Resource> Environments { get; set; }
    }
}
