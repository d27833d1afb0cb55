/*
 * Backs the form for creating or editing a PowerShell script step. AutoMapper copies the matching
 * fields between the model and ScriptStep. CreateFrom copies the step's fields and then calls
 * Rebuild, which offers every role in use plus the roles already selected. SaveChanges then writes
 * the model back onto the project's step in one session commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using AutoMapper;
using FluentValidation;
using FluentValidation.Attributes;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;
using Raven.Client;
using Result=Octopus.Core.Indexes.RolesInUse.Result;

namespace Octopus.Portal.ViewModels.Steps
{
    [Validator(typeof(Validator))]
    public class EditScriptStepModel : EditStepModel
    {
        /// <summary>
        /// The maps are registered once per type. Id is ignored when mapping model to step, so a
        /// posted Id never replaces a step's Id.
        /// </summary>
        static EditScriptStepModel()
        {
            Mapper.CreateMap<EditScriptStepModel, ScriptStep>().ForMember(m => m.Id, m => m.Ignore());
            Mapper.CreateMap<ScriptStep, EditScriptStepModel>();
        }

        public string Slug { get; set; }
        public string Script { get; set; }
        public DocumentReferenceCollection SelectedRoles { get; set; }
        public List<SelectListItem> AvailableRoles { get; set; }

        public static EditScriptStepModel CreateFrom(IDocumentSession session, Project project, ScriptStep step)
        {
            var model = new EditScriptStepModel();
            if (step != null)
            {
                Mapper.Map(step, model);
                model.SelectedRoles = step.DestinationRoles.Clone();
            }

            model.Rebuild(session, project);

            return model;
        }

        public static EditScriptStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, project, null);
        }

        public void Rebuild(IDocumentSession session, Project project)
        {
            Slug = project.Slug;
            Project = ProjectResource.CreateFrom(project);
            // Nothing else sets SelectedRoles for a new model, so it is defaulted here before the
            // Union and Contains calls use it.
            SelectedRoles = SelectedRoles ?? new DocumentReferenceCollection();
            // Union compares roles case-sensitively, so Distinct then drops case-variant
            // duplicates and keeps the first one seen. For example, roles in use "Web" and "db"
            // with "web" selected give "Web" and "db".
            AvailableRoles = session.Query<Result, RolesInUse>()
                .WaitForAges()
                .FetchAll()
                .Select(r => r.Role)
                .Union(SelectedRoles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => new SelectListItem { Text = r, Value = r, Selected = SelectedRoles.Contains(r)})
                .ToList();
        }

        public void SaveChanges(IDocumentSession session, IOctopusPrincipal principal)
        {
            var project = session.Query<Project>().Single(p => p.Slug == Slug);

            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            var step = (ScriptStep) project.Steps.FirstOrDefault(s => s.Id == Id);
            if (step == null)
            {
                // The constructor's arguments are overwritten anyway by the Mapper.Map call below.
                step = new ScriptStep(Name, Script);
                project.Steps.Add(step);

                session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "added a new deployment step"});
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "edited a deployment step"});
            }

            Mapper.Map(this, step);
            step.DestinationRoles.ReplaceAll(SelectedRoles);

            session.SaveChanges();
        }

        public class Validator : AbstractValidator<EditScriptStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
                RuleFor(m => m.Script).NotEmpty().WithMessage("Please enter your PowerShell script.");
                RuleFor(m => m.SelectedRoles)
                    .Must(BeGreaterThanZero).WithMessage("Please select at least one machine role to run the script on.");
            }

            /// <summary>
            /// A null collection fails, and so does one holding only blank entries, such as "" and
            /// " ". One non-blank role is enough to pass.
            /// </summary>
            protected bool BeGreaterThanZero(DocumentReferenceCollection items)
            {
                if (items == null)
                    return false;
                return items.Any(i => !string.IsNullOrWhiteSpace(i));
            }
        }
    }
}
