using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A step is the main unit of deployment in Octopus.  It wraps on or more <see cref="DeploymentAction">Actions</see>
    /// </summary>
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    [DebuggerDisplay("{Name}")]
    public partial class DeploymentStep : IContributeVariables, IProcessElement
    {
        /// <summary>
        /// Reuse makes deserialization fill this getter-only list in place; without it Json.NET has
        /// no setter to assign a new list to.
        /// </summary>
        [OclName("action")]
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public List<DeploymentAction> Actions { get; } = [];

        /// <summary>
        /// Reuse is needed here because the dictionary has no setter and must be populated in
        /// place.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties { get; } = new();

        /// <summary>
        /// Every new step gets a fresh Guid id, so a default-constructed step never has a null Id.
        /// </summary>
        public DeploymentStep()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }

        /// <summary>
        /// The name of this Step.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A unique identifier for the step within the project It is generated
        /// from the Name, but can be changed later. Allows for script-friendly names to be used in the API
        /// </summary>
        public string Slug { get; private set; }

        public DeploymentStepCondition Condition { get; set; }

        public DeploymentStepStartTrigger StartTrigger { get; set; }

        public DeploymentStepPackageRequirement PackageRequirement { get; set; }

        /// <summary>
        /// Each action's view layers its own properties over the step's, so step-level values act
        /// as defaults for every action.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<PropertiesDictionary> InheritedPropertiesForActions =>
            Actions.Select(a => new PropertiesDictionary([a.Properties, Properties]));

        /// <summary>
        /// A null or empty slug is ignored rather than clearing the existing slug, and an unchanged
        /// slug skips validation.
        /// </summary>
        public void ChangeSlug(string slug)
        {
            // Do not allow the slug to be changed to a non-null empty value
            if (string.IsNullOrEmpty(slug))
                return;

            // Should not be here for the slugs to be equal, it means we are changing candidate with same slug
            if (Slug == slug)
                return;

            Ensure.SlugIsValid(slug);

            Slug = slug;
        }

        /// <summary>
        /// With assignNewId the copy gets a new id and a null slug, so AllocateUniqueSlugsIfMissing
        /// must run before it is saved; otherwise id and slug are kept.
        /// </summary>
        public DeploymentStep Duplicate(bool assignNewId)
        {
            var newStep = new DeploymentStep
            {
                Id = assignNewId ? Guid.NewGuid().ToString() : Id,
                Slug = assignNewId ? null : Slug,
                Name = Name,
                Condition = Condition,
                StartTrigger = StartTrigger
            };

            // Properties are copied entry by entry into the new step's own dictionary because the
            // property has no setter.
            newStep.Properties.AddRange(Properties);
            newStep.PackageRequirement = PackageRequirement;
            // Actions are duplicated with the same assignNewId flag, so ids and slugs of step and
            // actions stay consistent.
            foreach (var action in Actions)
                newStep.Actions.Add(action.Duplicate(assignNewId)); // Do not pass down the step and action slug directly. New slugs are allocated separately

            return newStep;
        }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.ContributeStepVariables(Id, Name, Slug, Properties);
        }

        /// <summary>
        /// Any action of the process template type makes the step a template step; the accessors
        /// below then assume it holds exactly one action.
        /// </summary>
        public bool IsProcessTemplateStep() => Actions.Any(a => a.ActionType == SpecialVariables.Action.ProcessTemplate.ActionTypeName);

        public string GetProcessTemplateSlug()
        {
            if (!IsProcessTemplateStep())
                throw new DomainException("Cannot get process template slug as step is not a process template step");
            // Single throws when a template step holds more than one action, which keeps the
            // one-action rule enforced.
            if (Actions.Single().Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.ProcessTemplateSlug, out var propertyValue))
            {
                return propertyValue.Value;
            }

            throw new DomainException($"No process template slug provided for process template step '{Name}'");
        }

        public UpgradeConstraint GetProcessTemplateVersionMask()
        {
            if (!IsProcessTemplateStep())
                throw new DomainException("Cannot get version mask as step is not a process template step");
            if (Actions.Single().Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.ProcessTemplateVersionMask, out var propertyValue))
            {
                return UpgradeConstraint.Create(propertyValue.Value);
            }

            throw new DomainException($"No version mask provided for process template step '{Name}'");
        }

        public PropertiesDictionary GetProcessTemplateParameterValues()
        {
            if (!IsProcessTemplateStep())
                throw new DomainException("Step is not a process template");
            // Only non-action variables count as template parameters; action-level keys such as
            // the template slug and version mask are filtered out.
            return new PropertiesDictionary(
                Actions.Single()
                    .Properties
                    .Where(p => !SpecialVariables.IsActionVariable(p.Key))
                    .ToDictionary()
                );
        }

        public PackageReferenceCollection GetProcessTemplatePackageReferences()
        {
            if (!IsProcessTemplateStep())
                throw new DomainException("Step is not a process template");
            return Actions.Single().Packages;
        }

        public IList<DeploymentStep> ExpandProcessTemplateStep(ProcessTemplateVersion processTemplateVersion)
        {
            return DeploymentStepProcessTemplateExpander.Expand(this, processTemplateVersion).ToList();
        }

        /// <summary>
        /// Slugs are only generated when missing, so slugs the user has already set are never
        /// replaced.
        /// </summary>
        public void AllocateUniqueSlugsIfMissing(IReadOnlyList<IProcessElement> otherElementsInProcess)
        {
            if (string.IsNullOrEmpty(Slug))
            {
                // The step slug only has to be unique among the other process elements, not among
                // actions.
                var generatedSlug = SlugGenerator.GenerateSlug(Name, slug => otherElementsInProcess.Any(x => x.Slug == slug)); // allocate unique slug within existing steps
                ChangeSlug(generatedSlug);
            }

            // now allocate slugs to the actions within this step
            var otherDeploymentSteps = otherElementsInProcess.OfType<DeploymentStep>().ToList();
            // Action slugs must be unique across actions of all other steps and this step,
            // including actions already given a slug earlier in this loop.
            foreach (var action in Actions)
            {
                if (string.IsNullOrEmpty(action.Slug))
                {
                    // allocate unique slug within existing actions
                    var generatedSlug = SlugGenerator.GenerateSlug(
                        action.Name,
                        slug => otherDeploymentSteps.SelectMany(s => s.Actions).Any(x => x.Slug == slug) || Actions.Any(x => x.Slug == slug)); // allocate unique slug within existing actions

                    action.ChangeSlug(generatedSlug);
                }
            }
        }
    }
}
