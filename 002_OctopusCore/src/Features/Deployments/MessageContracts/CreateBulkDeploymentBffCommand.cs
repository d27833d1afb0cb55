/*
 * Requests a bulk deployment of one release of a project in a space. Release-wide options (package
 * handling, skipped actions, guided failure, debug mode, form values and a queue window) sit
 * beside per-target entries in RequestedDeployments. The command is declared with
 * CreateBulkDeploymentBffResponse as its reply type, which carries a single task id and location.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Deployments.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class CreateBulkDeploymentBffCommand : ICommand<CreateBulkDeploymentBffCommand, CreateBulkDeploymentBffResponse>
    {
        /// <summary>
        /// Sets every property except QueueTime and QueueTimeExpiry, which start null and can only
        /// be given values through their setters afterwards.
        /// </summary>
        public CreateBulkDeploymentBffCommand(
            ReleaseId releaseId,
            SpaceId spaceId,
            ProjectId projectId,
            bool forcePackageDownload,
            bool forcePackageRedeployment,
            ReferenceCollection skipActions,
            bool useGuidedFailure,
            DebugModeValue debugMode,
            Dictionary<string, string> formValues,
            BulkRequestedDeployment[] requestedDeployments)
        {
            this.ReleaseId = releaseId;
            this.SpaceId = spaceId;
            this.ProjectId = projectId;
            this.ForcePackageDownload = forcePackageDownload;
            this.ForcePackageRedeployment = forcePackageRedeployment;
            this.SkipActions = skipActions;
            this.UseGuidedFailure = useGuidedFailure;
            this.DebugMode = debugMode;
            this.FormValues = formValues;
            this.RequestedDeployments = requestedDeployments;
        }

        [Required]
        public ReleaseId ReleaseId { get; set; }
        
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// Required on a bool is also met by false, because a bool is never null; the same holds
        /// for ForcePackageRedeployment and UseGuidedFailure.
        /// </summary>
        [Required]
        public bool ForcePackageDownload { get; set; }

        [Required]
        public bool ForcePackageRedeployment { get; set; }

        [Required]
        public ReferenceCollection SkipActions { get; set; }

        [Required]
        public bool UseGuidedFailure { get; set; }

        [Optional]
        public DebugModeValue DebugMode { get; set; }

        [Required]
        public Dictionary<string, string> FormValues { get; set; }
        
        [Optional]
        public DateTimeOffset? QueueTime { get; set; }
        
        [Optional]
        public DateTimeOffset? QueueTimeExpiry { get; set; }

        /// <summary>
        /// Each entry carries its own environment, tenant and machine selection, while the
        /// properties above apply to all of them alike.
        /// </summary>
        [Required]
        public BulkRequestedDeployment[] RequestedDeployments { get; set; }
    }
}
