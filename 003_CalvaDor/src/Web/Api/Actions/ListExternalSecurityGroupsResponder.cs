/*
 * Answers an API call that searches external security groups by the "name" query string. Each
 * group the membership service finds is mapped to a detailed resource, and the list is returned as
 * JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using Octopus.Client.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api.Actions
{
    public class ListExternalSecurityGroupsResponder : CustomActionResponder<ListExternalSecurityGroupsResponder>
    {
        readonly IMembership membership;

        public ListExternalSecurityGroupsResponder(IMembership membership)
        {
            this.membership = membership;
        }

        protected override Response Execute()
        {
            var name = QueryString("name");
            // A missing, empty or whitespace-only name is rejected as a bad request before any
            // search runs.
            if (string.IsNullOrWhiteSpace(name))
            {
                return ErrorResponse.BadRequest("Please provide the name of a group to search by, or a team");
            }

            return Response.AsOctopusJson(SearchByName(name));
        }

        List<ExternalSecurityGroupResource> SearchByName(string name)
        {
            // ToList runs every mapping before the response is built.
            return membership.FindExternalSecurityGroups(name).Select(s =>
                    ResourceMapper.ConvertTo<ExternalSecurityGroupResource>(s, ResourceMapperMode.Detailed)).ToList();
        }
    }
}
