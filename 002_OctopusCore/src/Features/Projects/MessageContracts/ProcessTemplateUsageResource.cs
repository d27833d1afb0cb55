/*
 * Defines a process element that uses a process template: a template slug, an upgrade constraint,
 * parameter values and a disabled flag. It also converts that resource into the
 * ProcessTemplateUsage model. The conversion keeps the resource's id, or makes a new GUID string
 * when there is none. It then adds each parameter value through the model's add method for that
 * kind of value. Values are told apart by their runtime class, and the plain-text class is also
 * told apart by its Type.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    public class ProcessTemplateUsageResource : ProcessElementResource
    {
        /// <summary>
        /// Passes an empty name to the base for deserialization. The real name is then set through
        /// properties.
        /// </summary>
        protected ProcessTemplateUsageResource() : base(string.Empty)
        {
        }

        public ProcessTemplateUsageResource(
            string name,
            string processTemplateSlug,
            UpgradeConstraint upgradeConstraint,
            List<BaseProcessTemplateUsageParameterValueResource> parameterValues,
            bool isDisabled) : base(name)
        {
            // We need the type to serialized, it is used as part of the discriminator 
            Type = ProcessElementType.ProcessTemplateUsage;
            Name = name;
            ProcessTemplateSlug = processTemplateSlug;
            UpgradeConstraint = upgradeConstraint;
            ParameterValues = parameterValues;
            IsDisabled = isDisabled;
        }

        [Required]
        public string ProcessTemplateSlug { get; set; } = null!;

        [Required]
        public UpgradeConstraint UpgradeConstraint { get; set; } = null!;

        /// <summary>
        /// Required only rejects null, so an empty list passes and gives a model with no parameter
        /// values.
        /// </summary>
        [Required]
        public List<BaseProcessTemplateUsageParameterValueResource> ParameterValues { get; set; } = null!;

        [Required]
        public bool IsDisabled { get; set; }
    }

    public static class ProcessTemplateUsageResourceExtensionMethods
    {
        public static ProcessTemplateUsage ToProcessTemplateUsage(this ProcessTemplateUsageResource resource)
        {
            // A null, empty or whitespace-only id counts as new. For example, an id of " " becomes
            // a fresh GUID string, while "abc" is kept.
            var model = new ProcessTemplateUsage(string.IsNullOrWhiteSpace(resource.Id)
                                                     ? Guid.NewGuid().ToString()
                                                     : resource.Id,
                                                 resource.Name,
                                                 resource.Slug,
                                                 resource.ProcessTemplateSlug,
                                                 resource.UpgradeConstraint,
                                                 resource.IsDisabled);

            // Values are added in list order. If ParameterValues is null, this loop throws a
            // NullReferenceException.
            foreach (var baseParameterValue in resource.ParameterValues)
            {
                switch (baseParameterValue)
                {
                    // The plain-text class can carry several types, so its cases need a guard on
                    // Type. A String value maps to a plain parameter value.
                    case ProcessTemplateUsageParameterValueResource r when r.Type == ProcessTemplateUsageParameterValueType.String:
                        model.AddParameterValue(new(r.Name, r.Value));
                        break;
                    // Sensitive values are matched by class alone, and their value is converted
                    // with ToModel before it is added.
                    case ProcessTemplateUsageSensitiveParameterValueResource r:
                        model.AddSensitiveParameterValue(new(r.Name, r.Value.ToModel()));
                        break;
                    // A plain-text value whose Type is Project maps to a project parameter, with
                    // Value passed on unchanged.
                    case ProcessTemplateUsageParameterValueResource r when r.Type == ProcessTemplateUsageParameterValueType.Project:
                        model.AddProjectParameterValue(new(r.Name, r.Value));
                        break;
                    // Package values are matched by class and pass on the package id, the feed and
                    // the optional version.
                    case ProcessTemplateUsagePackageParameterValueResource r:
                        model.AddPackageParameterValue(new(r.Name, r.PackageId, r.Feed, r.Version));
                        break;
                    // Anything else throws. This includes a plain-text value typed Sensitive or
                    // Package, because the two guards above accept only String and Project. For
                    // example, ("x", Package, "y") ends up here.
                    default:
                        throw new ArgumentOutOfRangeException($"Unknown parameter value type {baseParameterValue.Type}");
                }
            }

            return model;
        }
    }
}
