using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="GetGitCredentialUsageByIdRequest" />.
    /// </summary>
    public class GetGitCredentialUsageByIdResponse : IResponse
    {
        /// <summary>
        /// Constructs a GetGitCredentialUsageByIdResponse.
        /// </summary>
        /// <param name="projects">The list of projects using this git credential.</param>
        /// <param name="otherProjects">The number of other projects using this git credential.</param>
        public GetGitCredentialUsageByIdResponse(IReadOnlyList<GetGitCredentialUsageByIdResponseProject> projects, int otherProjects)
        {
            // Projects holds the listed projects, while OtherProjects holds only a count of
            // further projects not in the list.
            Projects = projects;
            // A count, for example 3 listed projects and OtherProjects 5 means 8 projects use the
            // credential.
            OtherProjects = otherProjects;
        }

        /// <summary>
        /// Protected constructor for deserialization; Projects defaults to an empty array rather
        /// than null.
        /// </summary>
        protected GetGitCredentialUsageByIdResponse() { }

        /// <summary>
        /// The list of projects using this git credential.
        /// </summary>
        [Required]
        public IReadOnlyList<GetGitCredentialUsageByIdResponseProject> Projects { get; set; } = System.Array.Empty<GetGitCredentialUsageByIdResponseProject>();

        /// <summary>
        /// The number of other projects using this git credential
        /// </summary>
        [Required]
        public int OtherProjects { get; set; }

    }

    /// <summary>
    /// One project that uses the credential; RepositoryUrl may be null.
    /// </summary>
    public class GetGitCredentialUsageByIdResponseProject
    {
        /// <summary>
        /// The id of this project.
        /// </summary>
        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// The slug of this project.
        /// </summary>
        [Required]
        public string Slug { get; set; }

        /// <summary>
        /// The project name.
        /// </summary>
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// The repository url that is using this git credential.
        /// </summary>
        [Optional]
        public string? RepositoryUrl { get; set; }
    }
}
