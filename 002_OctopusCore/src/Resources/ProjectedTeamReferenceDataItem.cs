/*
 * A team reference seen from one user's side. It keeps the team id and name, the space, whether
 * the user is directly assigned, and only those external security groups of the team that the user
 * also belongs to. The JSON constructor restores all of these as given. The user-based constructor
 * does the group filtering, and a private overload works out direct assignment from the team's
 * member ids.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Versioning;

namespace Octopus.Core.Resources
{
    [BackwardsCompatibility("TeamMembership")]
    public class ProjectedTeamReferenceDataItem : ReferenceDataItem
    {
        /// <summary>
        /// Only used by json deserializer
        /// </summary>
        [JsonConstructor]
        public ProjectedTeamReferenceDataItem(string teamId, string teamName, bool isDirectlyAssigned, NamedReferenceItem[] externalSecurityGroups, SpaceId spaceId) : base(teamId, teamName)
        {
            IsDirectlyAssigned = isDirectlyAssigned;
            ExternalSecurityGroups = externalSecurityGroups;
            SpaceId = spaceId;
        }
        
        public ProjectedTeamReferenceDataItem(IUser user, 
            string teamId, 
            string teamName, 
            IEnumerable<NamedReferenceItem> externalSecurityGroups, 
            bool isDirectlyAssigned, 
            SpaceId spaceId) : base(teamId, teamName)
        {
            // The hash set gives a fast lookup for each group. For example, team groups A, B, C
            // and user groups B, C, D leave B and C, in the team's order.
            var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());
            ExternalSecurityGroups = externalSecurityGroups.Where(e => userExternalGroups.Contains(e.Id)).ToArray();
            IsDirectlyAssigned = isDirectlyAssigned;
            SpaceId = spaceId;
        }
        
        /// <summary>
        /// The user counts as directly assigned when the user's id, read through IId&lt;UserId&gt;,
        /// appears among the member ids.
        /// </summary>
        private ProjectedTeamReferenceDataItem(IUser user, 
            string teamId, 
            string teamName, 
            IEnumerable<NamedReferenceItem> externalSecurityGroups, 
            IEnumerable<UserId> memberUserIds,
            SpaceId spaceId) : this(user, teamId, teamName, externalSecurityGroups, memberUserIds.Contains(((Octopus.Data.Model.IId<UserId>)user).Id), spaceId)
        {
        }

        public bool IsDirectlyAssigned { get; set; }

        public NamedReferenceItem[] ExternalSecurityGroups { get; set; }
        public SpaceId SpaceId { get; set; }
    }
}
