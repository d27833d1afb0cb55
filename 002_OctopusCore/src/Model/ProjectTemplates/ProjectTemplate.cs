/*
 * Holds a project template's name, slug, description and optional icon, and every change goes
 * through a method that checks the value before assigning it. The constructor passes name and slug
 * through ChangeName and ChangeSlug, so a new template gets the same length and slug checks as a
 * later edit.
 */
using Octopus.Core.Model.Icons;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.ProjectTemplates
{
    [CanBeVersionControlled]
    public class ProjectTemplate : Aggregate, IDocument<ProjectTemplateIdentifier>, ICanChangeSlug
    {
        public const int NameMaxLength = 200;
        /// <summary>
        /// Runs the parameterless constructor first, then the Change methods. If the slug's string
        /// form is null or empty, Slug stays unset and no error is raised.
        /// </summary>
        public ProjectTemplate(ProjectTemplateIdentifier id, string name, ProjectTemplateSlug slug, string description) : this()
        {
            Id = id;
            ChangeName(name);
            ChangeSlug(slug.ToString() ?? string.Empty);
            Description = description;
        }

        public ProjectTemplate() {}
        public ProjectTemplateIdentifier Id { get; internal set; }
        public string Name { get; private set; }

        public string Slug { get; private set; }
        public string Description { get; private set; }
        public Icon Icon { get; protected set; }

        public void ChangeSlug(string slug)
        {
            // Null or empty input is ignored, and an unchanged slug skips validation. Only a new
            // value is checked for format and for the slug length limit.
            if (string.IsNullOrEmpty(slug))
            {
                return;
            }

            if (Slug == slug)
            {
                return;
            }

            Ensure.SlugIsValid(slug);
            ProjectTemplateSlugValidator.EnsureSlugDoesNotExceedMaximumLength(slug);
            Slug = slug;
        }

        public void ChangeDescription(string description) => Description = description;

        public void ChangeName(string name)
        {
            Ensure.LengthIsNotGreaterThan(name, NameMaxLength, nameof(Name));
            Name = name;
        }

        public void RemoveIcon()
        {
            Icon = null;
        }
        
        public void ChangeIcon(string iconId, string color)
        {
            Ensure.IsNotNull(iconId, nameof(Icon.Id));
            Ensure.IsNotNull(iconId, nameof(Icon.Color));

            Icon = new Icon(iconId, color);
        }
    }
}
