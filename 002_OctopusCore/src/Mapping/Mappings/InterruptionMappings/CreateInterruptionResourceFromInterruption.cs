/*
 * Produces the API resource for a server task interruption, shaped for the current principal.
 * Besides copying the interruption's fields, it sets HasResponsibility when the principal is the
 * responsible user. It sets CanTakeResponsibility by asking the access checker whether a copy of
 * the interruption, reassigned to the principal, could be updated. Links to get, submit and take
 * responsibility are always added, and a User link is added only when a responsible user is set.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.TinyTypes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;

namespace Octopus.Core.Mapping.Mappings.InterruptionMappings
{
    public class CreateInterruptionResourceFromInterruption : ICreateInterruptionResourceFromInterruption
    {
        /// <summary>
        /// The principal is the user the resource is built for. It decides both HasResponsibility
        /// and the proposed owner in the responsibility check.
        /// </summary>
        readonly IOctopusPrincipalInternal principal;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly ICloner cloner;

        public CreateInterruptionResourceFromInterruption(IOctopusPrincipalInternal principal, IOctopusQueryExecutor queryExecutor, ICloner cloner)
        {
            this.principal = principal;
            this.queryExecutor = queryExecutor;
            this.cloner = cloner;
        }
        
        public InterruptionResource Create(Interruption source)
        {
            // This is computed before the resource is built. It works on the copy the cloner
            // returns, and only that copy is given the principal's id.
            var canTakeResponsibility = CanTakeResponsibility(source);
            
            var metadata = source.GetMetadata();
            var routes = Route.Api.ForSpace(source.SpaceId).Interruptions;
            var resource = new InterruptionResource
            {
                Id = source.Id,
                CorrelationId = source.CorrelationId,
                Created = source.Created,
                Form = source.Form.DeepClone(),
                IsLinkedToOtherInterruption = source.IsLinkedToOtherInterruption,
                IsPending = source.IsPending,
                RelatedDocumentIds = source.RelatedDocumentIds.ToReferenceCollection(),
                ResponsibleTeamIds = new ReferenceCollection(source.ResponsibleTeamIds.Select(x => x.Value)),
                ResponsibleUserId = source.ResponsibleUserId,
                SpaceId = source.SpaceId,
                TaskId = source.TaskId,
                Title = source.Title,
                Type = source.Type,

                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                HasResponsibility = source.ResponsibleUserId == principal.Id,
                CanTakeResponsibility = canTakeResponsibility,
                Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Get, new {id = source.Id}))
                    .Add("Submit", UrlTemplate.Resolve(routes.Submit, new {id = source.Id}))
                    .Add("Responsible", UrlTemplate.Resolve(routes.Responsible, new {id = source.Id}))
            };

            // A null, empty or whitespace ResponsibleUserId means nobody holds the interruption,
            // so there is no user to link to.
            if (!string.IsNullOrWhiteSpace(source.ResponsibleUserId))
            {
                resource.Links.Add("User", UrlTemplate.Resolve(Route.Api.ForSystem().Users.Get, new {id = source.ResponsibleUserId}));
            }

            return resource;
        }

        /// <summary>
        /// Simulates the change a take-responsibility request would make. It then reuses the
        /// ordinary update permission check for Interruption, so the answer follows whatever rules
        /// that checker applies to the proposed state.
        /// </summary>
        bool CanTakeResponsibility(Interruption interruption)
        {
            var proposedInterruption = cloner.Clone(interruption);
            // Only the responsible user changes, so the check judges the proposed reassignment
            // rather than the stored interruption.
            proposedInterruption.ResponsibleUserId = principal.Id;

            var accessChecker = queryExecutor.GetAccessChecker<Interruption>();
            var canUpdate = accessChecker.CanUpdate(proposedInterruption);
            // Only IsAllowed is kept; any other detail in the check result is discarded.
            return canUpdate.IsAllowed;
        }
    }
}
