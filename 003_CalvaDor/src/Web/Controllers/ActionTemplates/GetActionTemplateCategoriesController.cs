/*
 * Lists action template categories. The request goes through the mediator, and only the category
 * array is taken from the response and returned as the body.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ActionTemplates;

public class GetActionTemplateCategoriesController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;
    
    public GetActionTemplateCategoriesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The literal "categories" segment takes precedence over a parameter segment in ASP.NET Core
    /// routing, so this route does not collide with actiontemplates/{id}.
    /// </summary>
    [HttpGet("actiontemplates/categories")]
    public async Task<ActionTemplateCategoryResource[]> GetActionTemplateCategories(GetActionTemplateCategoriesRequest request, CancellationToken cancellationToken)
        => (await mediator.Request<GetActionTemplateCategoriesRequest, GetActionTemplateCategoriesResponse>(request, cancellationToken)).ActionTemplateCategories;
}
