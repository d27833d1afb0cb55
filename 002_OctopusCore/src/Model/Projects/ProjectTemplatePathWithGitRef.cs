/*
 * Combines a project template slug and a Git ref into one string value: the slug, a slash, then
 * the ref segment.
 */
using System.Web;
using Octopus.Core.Model.Git;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Projects
{
    public class ProjectTemplatePathWithGitRef : TinyType<string>, IPathWithGitRef
    {
        public ProjectTemplateSlug ProjectTemplateSlug { get; }

        public GitRef GitRef { get; }

        public ProjectTemplatePathWithGitRef(ProjectTemplateSlug projectTemplateSlug, GitRef gitRef) : base($"{projectTemplateSlug}/{GitRefParameter(gitRef)}")
        {
            ProjectTemplateSlug = projectTemplateSlug;
            GitRef = gitRef;
        }

        public static string GitRefParameter(GitRef? gitRef)
        {
            // A null ref, or one already holding the placeholder, returns the placeholder text
            // unencoded.
            if (gitRef == null || gitRef.Value == "{gitRef}")
                return "{gitRef}";

            // Other refs become their canonical name, URL-encoded so any slash in the ref stays
            // within one segment.
            return HttpUtility.UrlEncode(gitRef.ToCanonicalName());
        }
    }
}
