/*
 * Edit form model for a deployment step that targets an Azure cloud service, moving values between
 * the stored step and the form through AutoMapper maps. CreateFrom copies an existing step into a
 * fresh model, or leaves it blank when CreateNew passes null, and then calls Rebuild to fill the
 * project fields and the feed and environment pick lists from the document session. SaveChanges
 * goes the other way: it finds the project by slug, checks edit permission, adds or updates the
 * step, stores a ProjectEditedEvent and commits the session. Rebuild reads SelectedEnvironments,
 * so that property must be set before Rebuild runs.
 */
namespace Octopus.Portal.ViewModels.Steps
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using Application.Extensions;
    using Core.Extensions;
    using Core.Model;
    using Core.Model.Events;
    using FluentValidation;
    using FluentValidation.Attributes;
    using FluentValidation.Results;
    using Models;
    using Octopus.Core.Model.Security;
    using Raven.Client;
    using Presenters.Setup.ProjectSteps;
    using System;

    [Validator(typeof(EditAzureCloudServicePackageStepModel.Validator))]
    public class EditAzureCloudServicePackageStepModel : EditStepModel
    {
        /// <summary>
        /// The static constructor runs once, before the type is first used, so both maps exist
        /// before any Map call; Id is ignored when mapping onto a step so a posted value cannot
        /// replace the identity of the step being edited.
        /// </summary>
        static EditAzureCloudServicePackageStepModel()
        {
            AutoMapper.Mapper.CreateMap<EditAzureCloudServicePackageStepModel, AzureCloudServicePackageStep>()
                .ForMember(m => m.Id, m => m.Ignore());

            AutoMapper.Mapper.CreateMap<AzureCloudServicePackageStep, EditAzureCloudServicePackageStepModel>();
        }

        public string Slug { get; set; }
        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public string FeedId { get; set; }
        public string SubscriptionId { get; set; }
        public string StorageAccountName { get; set; }
        public string CloudServiceName { get; set; }
        public string Slot { get; set; }
        public bool SwapIfPossible { get; set; }
        public bool UseCurrentInstanceCount { get; set; }
        public DocumentReferenceCollection SelectedEnvironments { get; set; }
        public List<SelectListItem> AvailableEnvironments { get; set; }
        public IList<SelectListItem> Feeds { get; set; }

        public static EditAzureCloudServicePackageStepModel CreateFrom(IDocumentSession session, Project project, AzureCloudServicePackageStep step)
        {
            var model = new EditAzureCloudServicePackageStepModel();
            if (step != null)
            {
                AutoMapper.Mapper.Map(step, model);
                model.SelectedEnvironments = step.Environments.Clone();
            }
            // Runs for new steps too, in which case SelectedEnvironments is still null when it
            // reaches WithSelections.
            model.Rebuild(session, project);
            return model;
        }

        public static EditAzureCloudServicePackageStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, project, null);
        }

        /// <summary>
        /// Sets only display data and the slug, and leaves the posted step fields alone.
        /// </summary>
        public void Rebuild(IDocumentSession session, Project project)
        {
            Slug = project.Slug;
            Project = ProjectResource.CreateFrom(project);
            // ToList runs the feed query first, so the projection to SelectListItem happens in
            // memory rather than inside the query.
            Feeds = session.Query<Feed>()
                .ToList()
                .Select(f => new SelectListItem { Value = f.Id, Text = f.Name })
                .ToList();

            // Each environment becomes an item with its name as text and its id as value;
            // SelectedEnvironments is passed to WithSelections.
            AvailableEnvironments = session
                .Query<DeploymentEnvironment>()
                .WaitForAges()
                .FetchAll()
                .Select(e => new SelectListItem { Text = e.Name, Value = e.Id })
                .WithSelections(SelectedEnvironments)
                .ToList();
        }

        public void SaveChanges(IDocumentSession session, Application.Authentication.IOctopusPrincipal principal)
        {
            // Single throws when no project, or more than one, has this slug, so a stale Slug
            // stops the save before anything is stored.
            var project = session.Query<Project>().Single(p => p.Slug == Slug);
            // The permission check comes before any step is changed or any event is stored.
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);
            // A missing Id gives null and a new step; an Id that belongs to a step of another type
            // makes the cast throw.
            var step = (AzureCloudServicePackageStep)project.Steps.FirstOrDefault(s => s.Id == Id);
            if (step == null)
            {
                step = new AzureCloudServicePackageStep();
                project.Steps.Add(step);
                session.Store(new ProjectEditedEvent(project.Id, principal.Id)
                {
                    Action = "added a new deployment step"
                });
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id)
                {
                    Action = "edited a deployment step"
                });
            }
            // Runs after the new step is attached to the project, so new and existing steps are
            // filled the same way; environments are set separately because the map does not handle
            // them.
            AutoMapper.Mapper.Map(this, step);
            step.Environments.ReplaceAll(SelectedEnvironments);

            // One commit saves both the event and the changed project.
            session.SaveChanges();
        }

        /// <summary>
        /// Each rule only checks that a field is not empty; NuGetPackageVersion and the two flags
        /// have no rule.
        /// </summary>
        public class Validator : AbstractValidator<EditAzureCloudServicePackageStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.Name)
                    .NotEmpty()
                    .WithMessage("Please enter a name for this step.");
                RuleFor(m => m.Slot)
                    .NotEmpty()
                    .WithMessage("Please enter a slot (usually \"Production\" or \"Staging\")");
                RuleFor(m => m.CloudServiceName)
                    .NotEmpty()
                    .WithMessage("Please enter a cloud service name.");
                RuleFor(m => m.StorageAccountName)
                    .NotEmpty()
                    .WithMessage("Please enter a storage account name.");
                RuleFor(m => m.SubscriptionId)
                    .NotEmpty()
                    .WithMessage("Please enter a subscription ID.");
                RuleFor(m => m.NuGetPackageId)
                    .NotEmpty()
                    .WithMessage("Please select a NuGet package.");
                RuleFor(m => m.FeedId)
                    .NotEmpty()
                    .WithMessage("Please select a NuGet feed.");
            }
        }
    }
}
