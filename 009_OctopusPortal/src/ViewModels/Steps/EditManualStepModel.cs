/*
 * Builds the editing form model for a project's manual deployment step and writes the edited
 * values back through a RavenDB document session. CreateNew and CreateFrom fill the model from an
 * existing step or leave it blank, then call Rebuild to load the project details and the
 * environment and group choice lists. SaveChanges looks the project up again by Slug, checks the
 * edit permission, and adds or updates the step. It records a ProjectEditedEvent in the same
 * session before saving.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using FluentValidation;
using FluentValidation.Attributes;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    [Validator(typeof(EditManualStepModel.Validator))]
    public class EditManualStepModel : EditStepModel
    {
        public string Slug { get; set; }
        
        public string Instructions { get; set; }
        public string SelectedGroupId { get; set; }

        public DocumentReferenceCollection SelectedEnvironments { get; set; }

        public IList<SelectListItem> Environments { get; set; }
        public IList<SelectListItem> Groups { get; set; }

        /// <summary>
        /// A new step is built through the same path as an edit, with no step to copy from.
        /// </summary>
        public static EditManualStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, project, null);
        }

        public static EditManualStepModel CreateFrom(IDocumentSession session, Project project, ManualStep step)
        {
            var model = new EditManualStepModel();

            // With a null step the Id and selections stay null, so SaveChanges later finds no
            // matching step and adds one.
            if (step != null)
            {
                model.Id = step.Id;
                model.Name = step.Name;
                model.Instructions = step.Instructions;
                model.SelectedGroupId = step.AuthorizingGroupId;
                model.SelectedEnvironments = step.Environments;
            }

            model.Rebuild(session, project);

            return model;
        }

        /// <summary>
        /// Selection marks come from the current SelectedEnvironments and SelectedGroupId, so
        /// calling this on a model filled from a post keeps the user's choices ticked.
        /// </summary>
        public void Rebuild(IDocumentSession session, Project project)
        {
            Slug = project.Slug;
            Project = ProjectResource.CreateFrom(project);
            Environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll()
                .Select(e =>
                {
                    return new SelectListItem
                    {
                        Text = e.Name,
                        Value = e.Id
                    };
                })
                .WithSelections(SelectedEnvironments)
                .ToList();
            Groups = session.Query<Group>().WaitForAges().FetchAll()
                .Select(e =>
                {
                    return new SelectListItem
                    {
                        Text = e.Name,
                        Value = e.Id
                    };
                })
                .WithSelection(SelectedGroupId)
                .ToList();
        }

        public void SaveChanges(IDocumentSession session, IOctopusPrincipal principal)
        {
            // Single throws unless exactly one project has this Slug.
            var project = session.Query<Project>().Single(p => p.Slug == Slug);
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // The found step is cast directly, so the step with this Id must be a ManualStep.
            var step = (ManualStep) project.Steps.FirstOrDefault(s => s.Id == Id);

            if (step == null)
            {
                step = new ManualStep(Name, Instructions);
                project.Steps.Add(step);
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) { Action = "added a new deployment step" });
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) { Action = "edited a deployment step" });
            }

            // These assignments run for new steps too, which also sets the group and environments
            // that the constructor does not take.
            step.Name = Name;
            step.Instructions = Instructions;
            step.Environments.ReplaceAll(SelectedEnvironments);
            step.AuthorizingGroupId = SelectedGroupId;

            session.SaveChanges();
        }

        /// <summary>
        /// Only Name and Instructions are checked, so a step can be saved with no environments or
        /// group selected.
        /// </summary>
        public class Validator : AbstractValidator<EditManualStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
                RuleFor(m => m.Instructions).NotEmpty().WithMessage("Please enter some instructions for this step.");
            }
        }
    }
}
