/*
 * Defines the request and response pair for looking up a link to a project template. The request
 * names the template by a string Slug and a Git reference, and the response carries the link,
 * which may be absent.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[MessageContract]
public class GetProjectTemplateLinkRequest : IRequest<GetProjectTemplateLinkRequest, GetProjectTemplateLinkResponse>, ISystemScoped
{
    protected GetProjectTemplateLinkRequest()
    {
    }

    public GetProjectTemplateLinkRequest(string slug, GitUnknownRef gitRef)
    {
        Slug = slug;
        GitRef = gitRef;
    }

    [Required]
    public string Slug { get; set; }

    [Required]
    public GitUnknownRef GitRef { get; set; }
}

[MessageContract]
public class GetProjectTemplateLinkResponse
{
    protected GetProjectTemplateLinkResponse()
    {
    }

    public GetProjectTemplateLinkResponse(string link)
    {
        Link = link;
    }

    /// <summary>
    /// The link is nullable and marked optional, so consumers must handle a response that has no
    /// link.
    /// </summary>
    [Optional]
    public string? Link { get; set; }
}
