/*
 * Builds the editing form model for a project's NuGet package deployment step and saves it through
 * a RavenDB document session. AutoMapper copies the matching properties between this model and a
 * PackageStep in both directions. CreateFrom fills the model from a step, or sets defaults for a
 * new one, and then calls Rebuild. Rebuild loads the feed, environment and role choices.
 * SaveChanges finds the project by Slug, checks the edit permission, maps the model onto a new or
 * existing step, stores a ProjectEditedEvent and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using FluentValidation;
using FluentValidation.Attributes;
using Octopus.Core.Indexes;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;
using System.Web.Mvc;

namespace Octopus.Portal.ViewModels.Steps
{
    [Validator(typeof(EditPackageStepModel.Validator))]
    public class EditPackageStepModel : EditStepModel
    {
        /// <summary>
        /// The maps are registered once per type, before first use. The model-to-step map ignores
        /// Id, so mapping onto a stored step keeps that step's own Id.
        /// </summary>
        static EditPackageStepModel()
        {
            Mapper.CreateMap<EditPackageStepModel, PackageStep>()
                .ForMember(m => m.Id, m => m.Ignore());
            Mapper.CreateMap<PackageStep, EditPackageStepModel>();
        }
        public string Slug { get; set; }
        public string NuGetPackageId { get; set; }
        public string FeedId { get; set; }

        public DocumentReferenceCollection SelectedRoles { get; set; }
        public string CustomInstallationDirectory { get; set; }
        public bool CustomInstallationDirectoryShouldBePurgedBeforeDeployment { get; set; }
        

        public bool AutomaticallyUpdateAppSettingsAndConnectionStrings { get; set; }
        public bool AutomaticallyRunConfigurationTransformationFiles { get; set; }
        public string AdditionalXmlConfigurationTransforms { get; set; }

        public bool UpdateIisWebsite { get; set; }
        public string UpdateIisWebsiteName { get; set; }

        public IList<SelectListItem> Feeds { get; set; }
        public IList<DeploymentEnvironment> Environments { get; set; }
        public IList<SelectListItem> AvailableRoles { get; set; }

        public static EditPackageStepModel CreateFrom(IDocumentSession session, Project project, PackageStep step) 
        {
            var model = new EditPackageStepModel();
            if (step != null)
            {
                Mapper.Map(step, model);
                // Roles are copied into a separate collection, not shared with the step.
                model.SelectedRoles = new DocumentReferenceCollection(step.DestinationRoles);
            }
            else
            {
                // A new step starts with both configuration options and the IIS website update
                // turned on, and with no purge of a custom install directory.
                model.AutomaticallyRunConfigurationTransformationFiles = true;
                model.AutomaticallyUpdateAppSettingsAndConnectionStrings = true;
                model.CustomInstallationDirectoryShouldBePurgedBeforeDeployment = false;

                model.UpdateIisWebsite = true;
            }

            model.Rebuild(session, project);

            // The feed selection is marked only here, not inside Rebuild, so a model rebuilt after
            // a post gets no selected feed in this list.
            model.Feeds = model.Feeds.WithSelection(model.FeedId).ToList();

            return model;
        }

        public static EditPackageStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, project, null);
        }

        public void Rebuild(IDocumentSession session, Project project)
        {
            Slug = project.Slug;
            Project = ProjectResource.CreateFrom(project);

            // The query is materialized with ToList before the Select, so the projection runs in
            // memory.
            Feeds = session.Query<Feed>()
                .ToList()
                .Select(f => new SelectListItem { Value = f.Id, Text = f.Name })
                .ToList();

            Environments = session.Query<DeploymentEnvironment>()
                .WaitForAges().FetchAll();

            // An empty collection here keeps the Union and Contains calls below from running
            // against null.
            SelectedRoles = SelectedRoles ?? new DocumentReferenceCollection();

            // Roles already in use are merged with the selected ones, so a role typed for this
            // step still appears even if no index result has it yet. Distinct ignores case: "Web"
            // and "web" become one entry, whichever comes first.
            AvailableRoles = session.Query<RolesInUse.Result, RolesInUse>().WaitForAges().FetchAll()
                .Select(r => r.RoleDisplayName)
                .Union(SelectedRoles)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(r => new SelectListItem
                {
                    Text = r,
                    Value = r,
                    Selected = SelectedRoles.Contains(r)
                })
                .ToList();

            // For an existing step, any Name on the model is replaced by the stored name, and
            // First throws if no step has this Id.
            if (IsExisting)
            {
                Name = project.Steps.First(s => s.Id == Id).Name;
            }
        }

        public void SaveChanges(IDocumentSession session, IOctopusPrincipal principal)
        {
            var project = session.Query<Project>().Single(p => p.Slug == Slug);
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            var step = (PackageStep) project.Steps.FirstOrDefault(s => s.Id == Id);

            if (step == null)
            {
                step = new PackageStep(NuGetPackageId, FeedId);
                project.Steps.Add(step);
                session.Store(new ProjectEditedEvent(project.Id, principal.Id){Action = "added a new deployment step"});
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id){Action = "edited a deployment step"});
            }

            // Mapping copies every matching model property onto the step except Id, overwriting
            // what the step held before.
            Mapper.Map(this, step);

            // A blank or whitespace name falls back to the package id, for example "  " becomes
            // the value of NuGetPackageId.
            step.Name = string.IsNullOrWhiteSpace(Name) ? NuGetPackageId : Name;

            // The roles are cleared and then refilled, so roles dropped from the selection are
            // removed from the step.
            step.DestinationRoles.Clear();
            step.DestinationRoles.AddRange(SelectedRoles);

            session.SaveChanges();
        }

        public class Validator : AbstractValidator<EditPackageStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.NuGetPackageId).NotEmpty().WithMessage("Please select a NuGet package.");
                RuleFor(m => m.FeedId).NotEmpty().WithMessage("Please select a NuGet feed.");
                // Null and empty role collections both fail this rule.
                RuleFor(m => m.SelectedRoles).Must(m => m != null && m.Count > 0).WithMessage("Please select at least one machine role to deploy to.");
            }
        }
    }
}
