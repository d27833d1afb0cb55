/*
 * Registers followers for deleting a Channel: releases matched by ChannelId, unfrozen deployment
 * processes and variable sets matched through RelatedDocumentIds, and project triggers and
 * projects matched by searching their JSON. Only the trigger relationship adds an in-memory check
 * after the SQL.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ChannelRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Releases are matched by exact equality on their ChannelId column, with no pattern
            // matching.
            relationships.AddRelationship<Channel, Release>(
                             RelationshipIdentifier.ReleaseToChannel,
                             (channel, query) => query.Where("[ChannelId] = @channelId").Parameter("channelId", channel.Id)
                         )
                         .AddRelationship<Channel, DeploymentProcess>(
                             RelationshipIdentifier.DeploymentProcessToChannel,
                             (channel, query) => query.Where("[RelatedDocumentIds] LIKE @channelId AND [IsFrozen] = 0")
                                                      .LikePipedParameter("channelId", channel.Id)
                         )
                         .AddRelationship<Channel, VariableSet>(
                             RelationshipIdentifier.VariableSetToChannel,
                             (channel, query) => query.Where("[RelatedDocumentIds] LIKE @channelId AND [IsFrozen] = 0")
                                                      .LikePipedParameter("channelId", channel.Id)
                         )
                         .AddRelationship<Channel, ProjectTrigger>(
                             RelationshipIdentifier.ScheduledTriggerToChannel,
                             (channel, query) => query.Where("[JSON] LIKE @channelId")
                                                      .LikeParameter("channelId", channel.Id),
                             (channel, projectTriggers) => projectTriggers.Where(t =>
                             {
                                 // A trigger is kept only when its Action is a
                                 // ScopedDeploymentAction with an equal ChannelId. A trigger whose
                                 // JSON merely contains the id, or that has another action type,
                                 // is dropped.
                                 if (t.Action is ScopedDeploymentAction action)
                                     return channel.Id.Equals(action.ChannelId);
                                 return false;
                             })
                         )
                         .AddRelationship<Channel, Project>(
                             RelationshipIdentifier.AutomaticReleaseCreationToChannel,
                             (channel, query) => query.Where("[JSON] LIKE @channelId")
                                                      .LikeParameter("channelId", channel.Id)
                         );
        }
    }
}
