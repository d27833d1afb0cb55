/*
 * Holds a project template's deployment process as two element lists, ordinary deployment steps
 * and process template usages, plus a list of slugs that interleaves them in order. Additions go
 * through AddStep or AddProcessTemplateUsage, which give the element a slug if it lacks one,
 * append it to its own list and append its slug to the order. Removals take the element out of its
 * list and its slug out of the order. GetOrderedProcessElements and GetV1Steps read the order back
 * by looking up each slug in steps first and usages second. The resolved-step and action views
 * build on GetV1Steps, which turns usages into deployment steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FluentValidation.Results;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Projects;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Model.ProjectTemplates
{
    [SkipAutomaticAuditing]
    [CanBeVersionControlled]
    public class ProjectTemplateDeploymentProcess : IHaveOrderedProcessElements, IHaveSteps, IHaveResolvedSteps, IId<ProjectTemplateDeploymentProcessIdentifier>, IHaveProjectTemplateSlug, IHaveTemplateSteps, ICanChangeProjectTemplateDeploymentProcessId
    {
        /// <summary>
        /// Holds only steps that are not process template steps; AddStep stores those as usages
        /// instead.
        /// </summary>
        List<DeploymentStep> steps;
        List<ProcessTemplateUsage> processTemplateUsages;
        /// <summary>
        /// Slugs of both steps and usages in the order they were added; the ordered views resolve
        /// each slug against the two lists.
        /// </summary>
        List<string> processOrder;

        [JsonIgnore]
        public FluentValidation.Results.ValidationResult ValidationResult { get; } = new FluentValidation.Results.ValidationResult();

        /// <summary>
        /// Leaves all three lists empty, so the ordered views start out empty too.
        /// </summary>
        protected ProjectTemplateDeploymentProcess()
        {
            steps = [];
            processTemplateUsages = [];
            processOrder = [];
        }

        public ProjectTemplateDeploymentProcess(ProjectTemplateDeploymentProcessIdentifier id, List<DeploymentStep> steps)
        {
            Id = id;
            // The caller's list object is kept, not copied, so later adds and removes also change
            // that list; while ProcessOrder stays empty, the ordered views return these steps in
            // list order.
            this.steps = steps;
            processTemplateUsages = [];
            processOrder = [];
        }

        public ProjectTemplateDeploymentProcess(
            ProjectTemplateDeploymentProcessIdentifier id,
            List<DeploymentStep> steps,
            List<ProcessTemplateUsage> processTemplateUsages,
            List<string> processOrder)
        {
            Id = id;
            this.steps = steps;
            this.processTemplateUsages = processTemplateUsages;
            this.processOrder = processOrder;
        }

        public ProjectTemplateDeploymentProcessIdentifier Id { get; private set; }

        /// <summary>
        /// Explicit interface member, so Id can only be reassigned through a cast to
        /// ICanChangeProjectTemplateDeploymentProcessId.
        /// </summary>
        void ICanChangeProjectTemplateDeploymentProcessId.ChangeId(ProjectTemplateDeploymentProcessIdentifier id)
        {
            Id = id;
        }

        [OclName("step")]
        [JsonProperty]
        public IReadOnlyList<DeploymentStep> Steps
        {
            get => steps;
            // Copies the assigned sequence into a new List so the add and remove methods can
            // mutate it; assigning null throws from ToList.
            set => steps = value.ToList();
        }

        [OclName("process_template")]
        [JsonProperty]
        public IReadOnlyList<ProcessTemplateUsage> ProcessTemplateUsages
        {
            get => processTemplateUsages;
            set => processTemplateUsages = value.ToList();
        }

        [JsonProperty]
        public IReadOnlyList<string> ProcessOrder
        {
            get => processOrder;
            set => processOrder = value.ToList();
        }

        [JsonIgnore]
        public ProjectTemplateSlug ProjectTemplateSlug => Id.ProjectTemplateSlug;

        [JsonIgnore]
        public IEnumerable<DeploymentAction> AllActions => Steps.SelectMany(s => s.Actions);

        [JsonIgnore]
        public IEnumerable<DeploymentAction> AllEnabledActions => AllActions.Where(a => !a.IsDisabled);

        public void AddProcessElements(IEnumerable<IProcessElement> processElements)
        {
            foreach (var processElement in processElements)
            {
                switch (processElement)
                {
                    case DeploymentStep step:
                        AddStep(step);
                        break;
                    case ProcessTemplateUsage processTemplateStep:
                        AddProcessTemplateUsage(processTemplateStep);
                        break;
                    default:
                        // Elements handled before the unknown one stay added; nothing is rolled
                        // back.
                        throw new ArgumentOutOfRangeException("Unknown process element type: " + processElement.GetType().Name);
                }
            }
        }

        public void AddStep(DeploymentStep step)
        {
            // Slugs are allocated before the template check, so a step converted to a usage
            // already carries its slug; the current ordered elements are passed in for that
            // allocation.
            step.AllocateUniqueSlugsIfMissing(GetOrderedProcessElements());

            // Process template steps are stored as usages, not steps; the usage path validates the
            // element and records its slug in the order.
            if (step.IsProcessTemplateStep())
            {
                var usage = ProcessStepMapper.MapProcessTemplateStepToProcessTemplateUsage(step);
                AddProcessTemplateUsage(usage);
                return;
            }

            this.ValidateProcessElement(step);

            steps.Add(step);
            // The slug goes into the order once the step is stored, keeping the two lists
            // consistent for GetOrderedProcessElements.
            processOrder.Add(step.Slug);
        }

        public void AddSteps(IEnumerable<DeploymentStep> stepsToAdd)
        {
            foreach (var step in stepsToAdd)
            {
                AddStep(step);
            }
        }

        public void RemoveStep(DeploymentStep step)
        {
            // A process template step was stored as a usage, so it is found by slug: RemoveAll
            // drops every usage with that slug, while List.Remove on the order drops only the
            // first matching slug.
            if (step.IsProcessTemplateStep())
            {
                processTemplateUsages.RemoveAll(r => r.Slug == step.Slug);
                processOrder.Remove(step.Slug);
                return;
            }

            steps.Remove(step);
            processOrder.Remove(step.Slug);
        }

        public void ClearSteps()
        {
            // Replaces the lists rather than clearing them, so lists already handed out through
            // the getters keep their old contents.
            steps = [];
            processTemplateUsages = [];
            processOrder = [];
        }

        public void AddProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
        {
            this.ValidateProcessElement(processTemplateUsage);
            // Unlike AddStep, validation here runs before slug allocation.
            processTemplateUsage.AllocateUniqueSlugsIfMissing(GetOrderedProcessElements());
            
            processTemplateUsages.Add(processTemplateUsage);
            processOrder.Add(processTemplateUsage.Slug);
        }

        public void AddProcessTemplateUsages(IEnumerable<ProcessTemplateUsage> usages)
        {
            foreach (var usage in usages)
            {
                AddProcessTemplateUsage(usage);
            }
        }

        public void RemoveProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage)
        {
            processTemplateUsages.Remove(processTemplateUsage);
            processOrder.Remove(processTemplateUsage.Slug);
        }

        public IReadOnlyList<IProcessElement> GetOrderedProcessElements()
        {
            // With no recorded order, steps come first and usages after, each in list order.
            if (ProcessOrder.Count == 0)
            {
                var elements = new List<IProcessElement>();
                elements.AddRange(Steps);
                elements.AddRange(ProcessTemplateUsages);
                return elements;
            }
            
            var orderedElements = new List<IProcessElement>();

            // Example: order ["deploy", "tmpl"] with a step deploy and a usage tmpl yields [deploy
            // step, tmpl usage]. A slug matching neither list is skipped, an element whose slug is
            // absent from the order is left out, and a slug matching both resolves to the step.
            // Each slug scans both lists, so cost grows with the order length times the list
            // sizes.
            foreach (var slug in ProcessOrder)
            {
                var step = Steps.FirstOrDefault(s => s.Slug == slug);
                if (step != null)
                {
                    orderedElements.Add(step);
                    continue;
                }

                var usage = ProcessTemplateUsages.FirstOrDefault(r => r.Slug == slug);
                if (usage != null)
                {
                    orderedElements.Add(usage);
                }
            }

            return orderedElements;
        }

        /// <summary>
        /// Same walk as GetOrderedProcessElements, but each usage is turned into a DeploymentStep
        /// by ProcessStepMapper so callers see a flat step list. With no order, only the steps list
        /// is returned and usages are excluded.
        /// </summary>
        public IReadOnlyList<DeploymentStep> GetV1Steps()
        {
            if (ProcessOrder.Count == 0)
            {
                return Steps.ToList();
            }

            var orderedSteps = new List<DeploymentStep>();
            foreach (var slug in ProcessOrder)
            {
                var step = Steps.FirstOrDefault(s => s.Slug == slug);
                if (step != null)
                {
                    orderedSteps.Add(step);
                    continue;
                }

                var usage = ProcessTemplateUsages.FirstOrDefault(r => r.Slug == slug);
                if (usage != null)
                {
                    var st = ProcessStepMapper.MapProcessTemplateUsageToDeploymentStep(usage);
                    orderedSteps.Add(st);
                }
            }

            return orderedSteps;
        }

        public IReadOnlyList<DeploymentAction> GetAllV1Actions()
        {
            return GetV1Steps().SelectMany(s => s.Actions).ToList();
        }

        /// <summary>
        /// The resolved views all delegate to GetV1Steps, so they follow ProcessOrder and include
        /// mapped usages.
        /// </summary>
        public IReadOnlyList<DeploymentStep> GetResolvedSteps()
        {
            return GetV1Steps();
        }

        public IEnumerable<DeploymentAction> GetAllResolvedEnabledActions()
        {
            return GetAllResolvedActions().Where(a => !a.IsDisabled);
        }

        public IEnumerable<DeploymentAction> GetAllResolvedActions()
        {
            return GetResolvedSteps().SelectMany(s => s.Actions);
        }
    }
}
