/*
 * Registers how a Channel document links to other stored documents: releases, deployment
 * processes, variable sets, project triggers, projects and insights reports that point at it. Each
 * link pairs a RelationshipIdentifier with a query or SQL text that finds the related rows for a
 * given channel. The registrations are chained fluently onto the supplied IHaveRelationships, so
 * their order only follows the chain.
 */
using System.Linq;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    /// <summary>
    /// Holds no state; all work happens in the single contribution method.
    /// </summary>
    public class ChannelRelationships : IContributeRelationships
    {
        /// <summary>
        /// Adds every channel relationship to the given collection in one chained call, returning
        /// nothing.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Releases and insights reports match on typed channel ids, while deployment processes
            // and variable sets also drop frozen rows. Both trigger links share the same SQL,
            // which does a LIKE match on raw JSON. They are then filtered in memory to triggers
            // whose action has the named type and whose ChannelId equals this channel. The project
            // link keeps every LIKE match.
            relationships.AddRelationship<Channel, Release, ReleaseId>(
                    RelationshipIdentifier.ReleaseToChannel,
                    (channel, query) => query.Where(r => r.ChannelId == channel.Id.ToChannelId()))
                .AddRelationshipsUsingRelatedDocumentTable<Channel, DeploymentProcess, DeploymentProcessIdentifier>(
                    RelationshipIdentifier.DeploymentProcessToChannel,
                    (channel, deploymentProcess) => deploymentProcess.Where(dp => !dp.IsFrozen))
                .AddRelationship<Channel, VariableSet, VariableSetIdentifier>(
                    RelationshipIdentifier.VariableSetToChannel,
                    (channel, query) => query.Where(v => v.RelatedDocumentIds.Contains(channel.Id))
                                  .Where(v => !v.IsFrozen))
                .AddRelationshipFromSql<Channel, ProjectTrigger>(
                    RelationshipIdentifier.ScheduledTriggerToChannel,
                    channel => $"SELECT * FROM [dbo].[ProjectTrigger] WHERE [JSON] LIKE {channel.Id.ToLikeParameter()}",
                    (channel, projectTriggers) => projectTriggers.Where(t => t.Action is ScopedDeploymentAction a && channel.Id == a.ChannelId.Value))
                .AddRelationshipFromSql<Channel, ProjectTrigger>(
                    RelationshipIdentifier.FeedTriggerToChannel,
                    channel => $"SELECT * FROM [dbo].[ProjectTrigger] WHERE [JSON] LIKE {channel.Id.ToLikeParameter()}",
                    (channel, projectTriggers) => projectTriggers.Where(t => t.Action is CreateReleaseAction a && channel.Id == a.ChannelId.Value))
                .AddRelationshipFromSql<Channel, Project>(
                    RelationshipIdentifier.AutomaticReleaseCreationToChannel,
                    channel => $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {channel.Id.ToLikeParameter()}"
                )
                .AddRelationship<Channel, InsightsReport, InsightsReportId>(RelationshipIdentifier.InsightsReportToChannel, (channel, query) => query.Where(ir => ir.ChannelIds.Contains(channel.Id.ToChannelId())));
        }
    }
}
