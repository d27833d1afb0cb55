/*
 * A message contract asking for the variable names of the template named by Slug on a Git ref. The
 * reply is a bare List of strings rather than a wrapper contract, so no paging or counts come
 * back.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateVariableNamesRequest : IRequest<GetProcessTemplateVariableNamesRequest, List<string>>
    {
        protected GetProcessTemplateVariableNamesRequest() { }

        public GetProcessTemplateVariableNamesRequest(string slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }

        [Required]
        public string Slug { get; set; } = null!;

        [Required]
        public GitUnknownRef? GitRef { get; set; }
    }
}
