/*
 * Finds the deployment processes that name a team in a manual or email action. A coarse SQL match
 * comes first, then an exact check runs on the loaded documents.
 */
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Variables;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class TeamRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // The SQL keeps only processes with IsFrozen = 0 whose RelatedDocumentIds match the
            // team id through LIKE. The second function confirms each hit. It reads actions of
            // type Octopus.Manual or Octopus.Email and takes the responsible-team property for
            // manual actions or the to-teams property for email actions. It skips null values,
            // splits on commas and keeps the process only if the ReferenceCollection holds the
            // team Id. For example, the value T1,T2 names both T1 and T2.
            relationships
                .AddRelationship<Team, DeploymentProcess>(RelationshipIdentifier.DeploymentProcessToTeam,
                    (team, query) => query.Where("[RelatedDocumentIds] LIKE @teamId AND [IsFrozen] = 0").LikePipedParameter("teamId", team.Id), 
                    (team, deploymentProcesses) =>
                        from deploymentProcess in deploymentProcesses
                            .Select(deploymentProcess =>
                                new
                                {
                                    deploymentProcess,
                                    teams = new ReferenceCollection(
                                        from step in deploymentProcess.Steps
                                        from action in step.Actions
                                        where action.ActionType == "Octopus.Manual" || action.ActionType == "Octopus.Email"
                                        from property in action.Properties
                                        where property.Key == (action.ActionType == "Octopus.Manual" ? SpecialVariables.Action.Manual.ResponsibleTeamIds : SpecialVariables.Action.Email.ToTeamIds) && property.Value.Value != null
                                        from teamId in property.Value.Value.Split(',')
                                        select teamId)
                                })
                            where deploymentProcess.teams.Contains(team.Id)
                            select deploymentProcess.deploymentProcess);
        }
    }
}
