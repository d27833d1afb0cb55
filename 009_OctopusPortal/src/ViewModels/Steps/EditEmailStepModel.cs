/*
 * Backs the form for creating or editing an email step on a project. CreateFrom copies an existing
 * step's fields into the model, or leaves them blank for a new step, and then calls Rebuild.
 * Rebuild fills the members used only for display: the project, its slug and the list of
 * environments to choose from. SaveChanges finds the project again by Slug, checks edit permission
 * and stores the step together with a ProjectEditedEvent in one session commit. The nested
 * Validator checks the posted fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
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
    [Validator(typeof(Validator))]
    public class EditEmailStepModel : EditStepModel
    {
        /// <summary>
        /// Starting with an empty collection means Rebuild and SaveChanges get a collection to work
        /// with even when no step was loaded.
        /// </summary>
        public EditEmailStepModel()
        {
            SelectedEnvironments = new DocumentReferenceCollection();
        }

        public string Slug { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public bool IsHtml { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DocumentReferenceCollection SelectedEnvironments { get; set; }
        public IList<SelectListItem> Environments { get; set; }

        public static EditEmailStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, null, project);
        }

        public static EditEmailStepModel CreateFrom(IDocumentSession session, EmailStep step, Project project)
        {
            var model = new EditEmailStepModel();
            if (step != null)
            {
                model.Id = step.Id;
                model.Name = step.Name;
                model.To = step.To;
                model.Cc = step.Cc;
                model.Bcc = step.Bcc;
                model.Subject = step.Subject;
                model.Body = step.Body;
                model.IsHtml = step.IsHtml;
                // The step's environment collection is cloned rather than shared with the model.
                model.SelectedEnvironments = step.Environments.Clone();
            }

            model.Rebuild(session, project);

            return model;
        }

        public void Rebuild(IDocumentSession session, Project project)
        {
            var group = session.Load<ProjectGroup>(project.ProjectGroupId);
            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();
            // An empty group list means every environment is offered. Otherwise only environments
            // the group lists are kept: if the group lists env-1, then env-1 stays and env-2 is
            // removed.
            if (group.Environments.Count > 0)
                environments.RemoveWhere(e => !group.Environments.Contains(e.Id));

            Project = ProjectResource.CreateFrom(project);
            Slug = project.Slug;
            Environments =
                environments.Select(e => new SelectListItem {Text = e.Name, Value = e.Id}).WithSelections(SelectedEnvironments).ToList();
        }

        public void SaveChanges(IDocumentSession session, IOctopusPrincipal principal)
        {
            // Single throws if no project, or more than one, has this slug.
            var project = session.Query<Project>().Single(p => p.Slug == Slug);

            // The permission check runs before any step or event is stored.
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // A step with this Id that is not an EmailStep makes the cast throw
            // InvalidCastException. No match means a new step is added.
            var step = (EmailStep) project.Steps.FirstOrDefault(s => s.Id == Id);
            if (step == null)
            {
                step = new EmailStep();
                project.Steps.Add(step);

                // The event is only stored in the session here. It is committed together with the
                // step changes by SaveChanges at the end.
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "added a new deployment step"});
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "edited a deployment step"});
            }

            step.Name = Name;
            step.To = To;
            step.Cc = Cc;
            step.Bcc = Bcc;
            step.Body = Body;
            step.Subject = Subject;
            step.IsHtml = IsHtml;
            step.Environments.ReplaceAll(SelectedEnvironments);

            session.SaveChanges();
        }

        public class Validator : AbstractValidator<EditEmailStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
                RuleFor(m => m.To).NotEmpty().WithMessage("Please enter at least one recipient.");
                RuleFor(m => m.To).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
                RuleFor(m => m.Cc).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
                RuleFor(m => m.Bcc).Must(BeValidEmails).WithMessage("Please enter the email addresses seperated by commas.");
                RuleFor(m => m.Subject).NotEmpty().WithMessage("Please enter a subject for the message.");
                RuleFor(m => m.Body).NotEmpty().WithMessage("Please enter a body for the message.");
            }

            /// <summary>
            /// A blank value passes, which makes Cc and Bcc optional; a blank To is caught by its
            /// own NotEmpty rule.
            /// </summary>
            static bool BeValidEmails(string recipients)
            {
                if (string.IsNullOrWhiteSpace(recipients))
                    return true;

                try
                {
                    var message = new System.Net.Mail.MailMessage();
                    message.To.Add(recipients);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
