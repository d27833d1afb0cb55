/*
 * Edit form model for a deployment step that uploads a NuGet package over FTP. It follows the same
 * load, Rebuild and save path as the other step models, with separate handling for the password.
 * Both AutoMapper maps skip FtpPassword, so a loaded form never carries the stored password. The
 * posted password replaces the stored one only when IsFtpPasswordChanged is true, and it is
 * converted to an EncryptedValue on the way. The validator requires a password only when that flag
 * is set, so other fields can be edited while the password box stays blank.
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

    [Validator(typeof (EditFileTransferProtocolStepModel.Validator))]
    public class EditFileTransferProtocolStepModel : EditStepModel
    {
        /// <summary>
        /// Ignoring FtpPassword in both directions keeps the stored value off the form and stops an
        /// empty posted field from overwriting it during the map.
        /// </summary>
        static EditFileTransferProtocolStepModel()
        {
            AutoMapper.Mapper.CreateMap<EditFileTransferProtocolStepModel, FileTransferProtocolStep>()
                .ForMember(m => m.Id, m => m.Ignore())
                .ForMember(m => m.FtpPassword, m => m.Ignore());
            AutoMapper.Mapper.CreateMap<FileTransferProtocolStep, EditFileTransferProtocolStepModel>()
                .ForMember(m => m.FtpPassword, m => m.Ignore());
        }

        public string Slug { get; set; }
        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public string FeedId { get; set; }
        public string FtpHost { get; set; }
        public string FtpUsername { get; set; }
        public string FtpPassword { get; set; }
        public bool UseFtps { get; set; }
        /// <summary>
        /// Nullable, and no validation rule covers it.
        /// </summary>
        public int? FtpPort { get; set; }
        public string FtpRootDirectory { get; set; }
        public bool DeleteDestinationFiles { get; set; }
        public DocumentReferenceCollection SelectedEnvironments { get; set; }
        public List<SelectListItem> AvailableEnvironments { get; set; }
        public IList<SelectListItem> Feeds { get; set; }
        /// <summary>
        /// Controls both the password rule and whether SaveChanges writes the password; when it is
        /// false the posted FtpPassword is not used.
        /// </summary>
        public bool IsFtpPasswordChanged { get; set; }

        public static EditFileTransferProtocolStepModel CreateFrom(IDocumentSession session, Project project, FileTransferProtocolStep step)
        {
            var model = new EditFileTransferProtocolStepModel();
            if (step != null)
            {
                AutoMapper.Mapper.Map(step, model);
                model.SelectedEnvironments = step.Environments.Clone();
            }
            // Called for new and existing steps; for a new step SelectedEnvironments is still null
            // here.
            model.Rebuild(session, project);
            return model;
        }

        public static EditFileTransferProtocolStepModel CreateNew(IDocumentSession session, Project project)
        {
            return CreateFrom(session, project, null);
        }

        public void Rebuild(IDocumentSession session, Project project)
        {
            Slug = project.Slug;
            Project = ProjectResource.CreateFrom(project);
            // ToList runs the feed query before the projection, so SelectListItem objects are
            // built in memory.
            Feeds = session.Query<Feed>()
                .ToList()
                .Select(f => new SelectListItem {Value = f.Id, Text = f.Name})
                .ToList();

            // Environment names become text and ids become values; SelectedEnvironments is passed
            // to WithSelections.
            AvailableEnvironments = session
                .Query<DeploymentEnvironment>()
                .WaitForAges()
                .FetchAll()
                .Select(e => new SelectListItem {Text = e.Name, Value = e.Id})
                .WithSelections(SelectedEnvironments)
                .ToList();
        }

        public void SaveChanges(IDocumentSession session, Application.Authentication.IOctopusPrincipal principal)
        {
            // Single throws if the slug matches no project or several, which ends the save before
            // any store.
            var project = session.Query<Project>().Single(p => p.Slug == Slug);
            // Permission is checked before the step list changes or an event is stored.
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);
            // A missing Id yields null and a new step is appended; an Id that belongs to another
            // step type makes the cast throw.
            var step = (FileTransferProtocolStep)project.Steps.FirstOrDefault(s => s.Id == Id);
            if (step == null)
            {
                step = new FileTransferProtocolStep();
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
            // The map skips Id and FtpPassword, so these come only from the step itself or from
            // the branch below.
            AutoMapper.Mapper.Map(this, step);
            step.Environments.ReplaceAll(SelectedEnvironments);

            // When the flag is false the stored password stays as it was; when it is true the
            // posted text is converted to EncryptedValue by cast.
            if (IsFtpPasswordChanged)
                step.FtpPassword = (EncryptedValue)FtpPassword;

            session.SaveChanges();
        }

        public class Validator : AbstractValidator<EditFileTransferProtocolStepModel>
        {
            public Validator()
            {
                RuleFor(m => m.Name)
                    .NotEmpty()
                    .WithMessage("Please enter a name for this step.");
                RuleFor(m => m.FtpHost)
                    .NotEmpty()
                    .WithMessage("Please enter an FTP host.");
                RuleFor(m => m.FtpUsername)
                    .NotEmpty()
                    .WithMessage("Please enter an FTP username.");
                // Unless with a negated flag means the password is required only when
                // IsFtpPasswordChanged is true.
                RuleFor(m => m.FtpPassword)
                    .NotEmpty()
                    .Unless(m => !m.IsFtpPasswordChanged)
                    .WithMessage("Please enter an FTP password.");
                RuleFor(m => m.FtpRootDirectory)
                    .NotEmpty()
                    .WithMessage("Please enter a root directory.");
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
