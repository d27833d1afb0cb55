/*
 * Holds a self-contained copy of a deployment step for a project template snapshot. Create reads a
 * DeploymentStep, turns each of its actions into a ProjectTemplateActionSnapshot in the same
 * order, and takes a deep clone of its properties. DeepClone then builds a further copy from the
 * snapshot itself, so two snapshots can be changed independently.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.CoreUtilities;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates.Snapshot
{
    [GenerateIEquatable]
    public partial class ProjectTemplateStepSnapshot : IDeepCloneable<ProjectTemplateStepSnapshot>, IEquatable<ProjectTemplateStepSnapshot>
    {
        /// <summary>
        /// Used by Json.NET. Condition, StartTrigger and PackageRequirement are not parameters
        /// here, so they keep their defaults unless they are set through their init setters.
        /// </summary>
        [JsonConstructor]
        protected ProjectTemplateStepSnapshot(
            string id,
            string name,
            string slug,
            List<ProjectTemplateActionSnapshot> actions,
            Dictionary<string, PropertyValue> properties)
        {
            Id = id;
            Name = name;
            Slug = slug;
            Actions = actions;
            Properties = properties;
        }

        /// <summary>
        /// Full constructor, shared by Create and DeepClone so that both fill every property.
        /// </summary>
        protected ProjectTemplateStepSnapshot(
            string id,
            string name,
            string slug,
            DeploymentStepCondition condition,
            DeploymentStepStartTrigger startTrigger,
            DeploymentStepPackageRequirement packageRequirement,
            List<ProjectTemplateActionSnapshot> actions,
            Dictionary<string, PropertyValue> properties)
        {
            Id = id;
            Name = name;
            Slug = slug;
            Condition = condition;
            StartTrigger = startTrigger;
            PackageRequirement = packageRequirement;
            Actions = actions;
            Properties = properties;
        }

        public static ProjectTemplateStepSnapshot Create(DeploymentStep step)
        {
            return new ProjectTemplateStepSnapshot(
                step.Id,
                step.Name,
                step.Slug,
                step.Condition,
                step.StartTrigger,
                step.PackageRequirement,
                step.Actions.Select(ProjectTemplateActionSnapshot.Create).ToList(),
                step.Properties.DeepClone());
        }

        public string Id { get; init; }
        public string Name { get; init; }
        public string Slug { get; init; }
        public DeploymentStepCondition Condition { get; init; }
        public DeploymentStepStartTrigger StartTrigger { get; init; }
        public DeploymentStepPackageRequirement PackageRequirement { get; init; }
        public List<ProjectTemplateActionSnapshot> Actions { get; init; }
        public Dictionary<string, PropertyValue> Properties { get; init; }

        /// <summary>
        /// Actions are cloned one by one and keep their order. Condition, StartTrigger and
        /// PackageRequirement are passed as they are.
        /// </summary>
        public ProjectTemplateStepSnapshot DeepClone()
        {
            return new ProjectTemplateStepSnapshot(
                Id,
                Name,
                Slug,
                Condition,
                StartTrigger,
                PackageRequirement,
                Actions.Select(a => a.DeepClone()).ToList(),
                Properties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.DeepClone()));
        }
    }
}
