/*
 * Declares the documents that count as related to a team. Deployment and runbook processes are
 * found through a related-document table and kept only when not frozen. Subscriptions are kept
 * when their email or webhook team lists name the team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class TeamRelationships : IContributeRelationships
    {
        /// <summary>
        /// The subscription relationship's before-enumeration refinement returns the query
        /// unchanged, so every subscription is loaded and the team filter runs in memory
        /// afterwards.
        /// </summary>
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships
                .AddRelationshipsUsingRelatedDocumentTable<Team, DeploymentProcess, DeploymentProcessIdentifier>(
                    RelationshipIdentifier.DeploymentProcessToTeam,
                    new RefineAfterEnumeration<Team, DeploymentProcess>((team, deploymentProcesses) =>
                        deploymentProcesses.Where(p => !p.IsFrozen)))
                .AddRelationship<Team, Subscription>(RelationshipIdentifier.SubscriptionToTeam,
                    new RefineBeforeEnumeration<Team, Subscription>((team, query) => query),
                    new RefineAfterEnumeration<Team, Subscription>((team, subscriptions) => subscriptions.Where(subscription =>
                        SubscriptionReferencesTeam(subscription, team))))
                .AddRelationshipsUsingRelatedDocumentTable<Team, RunbookProcess, RunbookProcessIdentifier>(
                    RelationshipIdentifier.RunbookProcessToTeam,
                    new RefineAfterEnumeration<Team, RunbookProcess>((team, runbookProcesses) =>
                        runbookProcesses.Where(p => !p.IsFrozen)));
        }

        /// <summary>
        /// Compares team IDs ignoring case, so "teams-1" matches "Teams-1". Appearing in either the
        /// email list or the webhook list is enough.
        /// </summary>
        static bool SubscriptionReferencesTeam(Subscription subscription, Team team)
        {
            return subscription.EventNotificationSubscription.EmailTeams.Contains(team.Id, StringComparer.OrdinalIgnoreCase) ||
                   subscription.EventNotificationSubscription.WebhookTeams.Contains(team.Id, StringComparer.OrdinalIgnoreCase);
        }
    }
}
