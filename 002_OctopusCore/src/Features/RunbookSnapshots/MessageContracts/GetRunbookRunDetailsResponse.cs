/*
 * Reply to GetRunbookRunDetailsRequest, holding a run's release template packages and Git
 * resources as two separate required lists.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Features.RunbookSnapshots.MessageContracts
{
    [MessageContract]
    public class GetRunbookRunDetailsResponse
    {
        protected GetRunbookRunDetailsResponse()
        {
        }

        /// <summary>
        /// The lists are stored by reference as given, so later changes to the caller's lists show
        /// through these properties.
        /// </summary>
        public GetRunbookRunDetailsResponse(
            IList<ReleaseTemplatePackage> packages,
            IList<ReleaseTemplateGitResource> gitResources)
        {
            Packages = packages;
            GitResources = gitResources;
        }

        [Required]
        public IList<ReleaseTemplatePackage> Packages { get; set; } = null!;

        [Required]
        public IList<ReleaseTemplateGitResource> GitResources { get; set; } = null!;
    }
}
