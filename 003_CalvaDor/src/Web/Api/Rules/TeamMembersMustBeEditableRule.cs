/*
 * Before a team is mapped, handles teams whose members cannot change. Changes to their external
 * security groups are vetoed, and submitted member ids are replaced with the ids of every user,
 * with a warning logged. For any team, a null member id on the stored model is vetoed.
 */
using System.Linq;
using Octopus.Diagnostics;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TeamMembersMustBeEditableRule : PersistenceRule<Team, TeamResource>
    {
        private readonly ILog log;

        public TeamMembersMustBeEditableRule(ILog log)
        {
            this.log = log;
        }
        
        public IRelationalTransaction Transaction { get; set; }

        public override string Description { get { return "Members of the Everyone team cannot be changed."; } }
        
        protected override void BeforeMap(Team model, TeamResource resource, ISpecialRuleContext context)
        {
            if (!model.CanChangeMembers)
            {
                // ReferenceCollection.SetEquals compares the ids as sets, so order does not
                // matter.
                var currentExternalSecurityGroupIds = new ReferenceCollection(model.ExternalSecurityGroups.Select(s => s.Id));
                var newExternalSecurityGroupIds = new ReferenceCollection(resource.ExternalSecurityGroups.Select(s => s.Id));
                if (!currentExternalSecurityGroupIds.SetEquals(newExternalSecurityGroupIds))
                {
                    context.VetoResponse = ErrorResponse.BadRequest("External security groups of the Everyone team cannot be changed.");
                }

                // For a team whose members cannot change, membership is taken to be every user in
                // the store.
                var currentUserIds = new ReferenceCollection(Transaction.Query<User>().ToList().Select(x => x.Id));

                var resourceUserIds = new ReferenceCollection(resource.MemberUserIds);
                if (!currentUserIds.SetEquals(resourceUserIds))
                {
                    // With users {A, B} and submitted {A, X}, X is unknown and is named in the
                    // warning. If nothing is unknown, the mismatch comes from omitted users and
                    // the generic warning is logged.
                    var unknownIds = resource.MemberUserIds.Where(i => !currentUserIds.Contains(i)).ToArray();
                    log.WarnFormat(unknownIds.Any() ? "Unknown member user id(s), {0}, were provided when saving the Everyone team and have been ignored." : "Members of the Everyone team cannot be changed and changes have been ignored.", string.Join(", ", unknownIds.Select(i => $"'{i}'")));
                    // The submitted members are overwritten rather than vetoed, so the save goes
                    // ahead with the full user list.
                    resource.MemberUserIds = currentUserIds;
                }
            }

            // This check runs for every team. Because the earlier veto does not return, a response
            // set here replaces that one.
            if (model.MemberUserIds.Any(m => m == null))
            {
                context.VetoResponse = ErrorResponse.BadRequest("One or more members of this team were null.");
            }
        }

    }
}
