/*
 * Holds an immutable snapshot of a process template: name, slug and description as ordinary
 * properties, and steps and parameters kept together inside a nested JsonColumn object that the
 * entity configuration stores as a single converted column. The public Steps and Parameters
 * properties are marked NotMapped and only forward to that object. Both constructors check the
 * name and slug lengths (at most 255 each) before any steps, parameters or icon are set.
 * JsonColumn supports deep cloning and equality.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Validation;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.ProcessTemplates
{
    public partial class ProcessTemplateSnapshot
    {
        /// <summary>
        /// Resolves to "Json". The EF configuration uses this name to map the private Json
        /// property, which a lambda cannot reach from outside the class.
        /// </summary>
        public const string JsonPropertyName = nameof(Json);
        const int SlugMaxLength = 255;
        const int NameMaxLength = 255;

        /// <summary>
        /// Created eagerly so that reading Steps or Parameters on a new snapshot yields empty lists
        /// rather than failing on a missing container.
        /// </summary>
        JsonColumn Json { get; init; } = new();

        public ProcessTemplateSnapshot(string name, string slug, string description)
        {
            Name = name;
            Slug = slug;
            Description = description;

            // The properties are assigned first so that these checks test the stored values.
            ValidateName();
            ValidateSlug();
        }

        public ProcessTemplateSnapshot(
            string name,
            string slug,
            string description,
            IReadOnlyList<DeploymentStep> steps,
            IReadOnlyList<ProcessTemplateParameter> parameters,
            Icon? icon) : this(name, slug, description)
        {
            Steps = steps;
            Parameters = parameters;
            Icon = icon;
        }

        public string Name { get; init; }
        public string Slug { get; init; }
        public string Description { get; init; }

        [NotMapped]
        public IReadOnlyList<DeploymentStep> Steps
        {
            get => Json.Steps;
            // ToList copies the incoming sequence into a new List, so the column owns its own list
            // rather than the caller's.
            init => Json.Steps = value.ToList();
        }

        [NotMapped]
        public IReadOnlyList<ProcessTemplateParameter> Parameters
        {
            get => Json.Parameters;
            init => Json.Parameters = value.ToList();
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Icon? Icon { get; init; }

        void ValidateName()
        {
            Ensure.LengthIsNotGreaterThan(Name, NameMaxLength, $"Process template name");
        }

        void ValidateSlug()
        {
            Ensure.LengthIsNotGreaterThan(Slug, SlugMaxLength, $"Process template filename");
        }


        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public partial class JsonColumn
        {
            public List<DeploymentStep> Steps { get; set; } = new List<DeploymentStep>();

            public List<ProcessTemplateParameter> Parameters { get; set; } = new List<ProcessTemplateParameter>();

            public JsonColumn()
            {
            }

            protected JsonColumn(JsonColumn source)
            {
                // Each step and parameter is deep-cloned into a fresh list. If the source list is
                // null, for example after deserialization, the copy stays null despite the
                // null-forgiving operator.
                Steps = source.Steps?.Select(x => x.DeepClone()).ToList()!;
                Parameters = source.Parameters?.Select(x => x.DeepClone()).ToList()!;
            }
        }
    }
}
