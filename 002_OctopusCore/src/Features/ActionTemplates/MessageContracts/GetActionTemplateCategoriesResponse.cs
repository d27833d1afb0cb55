/*
 * Returns the action template categories found for a space as an array of category resources. The
 * array is set through the public constructor, since the protected one leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateCategoriesResponse
    {
        protected GetActionTemplateCategoriesResponse()
        {
        }

        public GetActionTemplateCategoriesResponse(ActionTemplateCategoryResource[] actionTemplateCategories)
        {
            ActionTemplateCategories = actionTemplateCategories;
        }

        [Required]
        public ActionTemplateCategoryResource[] ActionTemplateCategories { get; set; }
    }
}
