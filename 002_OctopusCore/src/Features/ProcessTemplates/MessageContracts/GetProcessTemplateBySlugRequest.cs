/*
 * A message contract for reading one process template, picked by Slug at the given Git ref,
 * answered with a ProcessTemplateResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateBySlugRequest : IRequest<GetProcessTemplateBySlugRequest, ProcessTemplateResource>
    {
        public GetProcessTemplateBySlugRequest(string slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }
        /// <summary>
        /// The parameterless constructor leaves Slug null at runtime; the null! initializer only
        /// silences the compiler's nullable warning.
        /// </summary>
        protected GetProcessTemplateBySlugRequest() { }
        
        [Required]
        public string Slug { get; set; } = null!;
        
        [Required]
        public GitUnknownRef? GitRef { get; set; }
    }
}
