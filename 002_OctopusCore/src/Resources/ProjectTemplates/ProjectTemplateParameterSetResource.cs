/*
 * Builds a parameter set resource from a domain set, turning the typed id into its legacy string
 * form and each parameter into a ProjectTemplateParameterResource through that type's mapping
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ProjectTemplates;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateParameterSetResource : Resource<string>
    {
        public ProjectTemplateParameterSetResource() : base()
        {
            Parameters = new List<ProjectTemplateParameterResource>();
        }

        /// <summary>
        /// this() runs first, but its empty Parameters list is then replaced by the mapped list.
        /// </summary>
        public ProjectTemplateParameterSetResource(ProjectTemplateParameterSet parameterSet) : this()
        {
            Id = parameterSet.Id.ToLegacyStringId();
            TemplateSlug = parameterSet.ProjectTemplateSlug.Value;
            Parameters = parameterSet.Parameters.Select(p => new ProjectTemplateParameterResource(p)).ToList();
        }

        public string TemplateSlug { get; set; }
        public IList<ProjectTemplateParameterResource> Parameters { get; set; }
    }
}
