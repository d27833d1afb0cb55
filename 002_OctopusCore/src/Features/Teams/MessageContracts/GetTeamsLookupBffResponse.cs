/*
 * Response contract for the team lookup. It returns slim Team entries that hold only id, name and
 * space, instead of full team resources.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamsLookupBffResponse
    {
        protected GetTeamsLookupBffResponse()
        {
        }

        public GetTeamsLookupBffResponse(IReadOnlyCollection<Team> teams)
        {
            Teams = teams;
        }

        [Required] public IReadOnlyCollection<Team> Teams { get; set; }

        /// <summary>
        /// Nested lookup item that carries just the id, name and space of a team.
        /// </summary>
        public class Team
        {
            public Team(TeamId id, TeamName name, SpaceId spaceId)
            {
                Id = id;
                Name = name;
                SpaceId = spaceId;
            }

            /// <summary>
            /// The protected setters mean outside code can set these values only through the
            /// constructor.
            /// </summary>
            [Required] public TeamId Id { get; protected set; }
            /// <summary>
            /// SpaceId is optional on the item, unlike Id and Name.
            /// </summary>
            [Optional] public SpaceId SpaceId { get; protected set; }
            [Required] public TeamName Name { get; protected set; }
        }
    }
}
