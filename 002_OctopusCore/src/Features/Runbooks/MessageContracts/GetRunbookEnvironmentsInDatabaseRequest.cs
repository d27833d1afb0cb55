/*
 * Request and response for the environments of a database-stored runbook. The request identifies
 * the runbook by Id within a space, with an optional project. The response returns
 * EnvironmentResource items.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Runbooks.MessageContracts
{
    /// <summary>
    /// No constructor is declared, so every property is set through initializers and SpaceId and Id
    /// depend on validation.
    /// </summary>
    [MessageContract]
    public class GetRunbookEnvironmentsInDatabaseRequest : IRequest<GetRunbookEnvironmentsInDatabaseRequest, GetRunbookEnvironmentsInDatabaseResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Nullable and optional, so it may be left unset.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Required]
        public RunbookId Id { get; set; }
    }

    [MessageContract]
    public class GetRunbookEnvironmentsInDatabaseResponse
    {
        public GetRunbookEnvironmentsInDatabaseResponse(IReadOnlyCollection<EnvironmentResource> environments)
        {
            Environments = environments;
        }

        [Required]
        public IReadOnlyCollection<EnvironmentResource> Environments { get; set; }
    }
}
