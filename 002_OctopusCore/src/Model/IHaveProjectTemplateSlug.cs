/*
 * Exposes the project template slug of an implementing type.
 */
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model;

public interface IHaveProjectTemplateSlug
{
    public ProjectTemplateSlug ProjectTemplateSlug { get; }
}
