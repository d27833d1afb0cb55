/*
 * Maps a typed entity id and a Git ref to the path object that Git persistence uses to locate that
 * entity's documents.
 */
using System;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Git
{
    internal static class GitTinyTypeExtensionMethods
    {
        /// <summary>
        /// A PlatformHubConnectionId's own value is dropped and only the ref is kept; any other id
        /// type throws NotSupportedException.
        /// </summary>
        public static IPathWithGitRef ToPathWithGitRef(this TinyType<string> id, GitRef gitRef) => id switch
        {
            ProjectId projectId => new ProjectPathWithGitRef(projectId, gitRef),
            PlatformHubConnectionId => new PlatformHubPathWithGitRef(gitRef),
            _ => throw new NotSupportedException($"No PathWithGitRef mapping found for {id.GetType()}")
        };
    }
}
