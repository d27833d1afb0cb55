/*
 * Reads, writes and deletes project template OCL files, each stored as template.ocl inside a
 * per-slug folder under project-templates. ReadAllOclDocuments lists every repository file, keeps
 * only the paths that TryExtractSlugFromTemplatePath accepts, and parses each one through the
 * injected IOclHandler. Single reads and writes pick the slug with GetSlugFromContext, which
 * prefers a template context's slug over the document id.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Data.Model;
using Octopus.Git.Repositories;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectTemplateOclFileHandler(IOclHandler handler)
        : IOclFileHandler<ProjectTemplate, ProjectTemplateIdentifier>
    {
        /// <summary>
        /// Base name of the template file. TryExtractSlugFromTemplatePath matches it with an .ocl
        /// extension, and FromFileName pairs it with the slug folder.
        /// </summary>
        private const string FileName = "template";

        public async Task<IEnumerable<ProjectTemplate>> ReadAllOclDocuments(GitDocumentContext context, GitRef gitRef, IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
        {
            var baseOclPath = context.PersistenceSettings.BasePath.Value;

            var files = await fileSystem.ListAllFilePaths(cancellationToken);
            var projectTemplates = new List<ProjectTemplate>();
            // Failures are collected instead of thrown at once, so one bad file does not hide the
            // others.
            var oclExceptions = new List<ProjectTemplateExceptionWithFileInfo>();

            foreach (var file in files.Files)
            {
                // Paths that don't fit project-templates/{slug}/template.ocl under the base path
                // give null and are skipped.
                var slug = TryExtractSlugFromTemplatePath(file, baseOclPath);
                if (slug is null)
                    continue;

                // The path to read is rebuilt from the slug and the fixed file name, not taken
                // from the listed path.
                var fileInfo = ProjectTemplateOclFileInfo.FromFileName(FileName, slug);
                try
                {
                    var text = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
                    projectTemplates.Add(await handler.FromOcl<ProjectTemplate>(text, context, gitRef, fileInfo, cancellationToken));
                }
                catch (Exception ex)
                {
                    // Any exception from reading or parsing is paired with its file info, and the
                    // loop moves on to the next file.
                    oclExceptions.Add(new ProjectTemplateExceptionWithFileInfo(ex, fileInfo));
                }
            }

            // The exception carries both the failures and the templates that did parse, so the
            // parsed ones are not lost.
            if (oclExceptions.Count > 0)
                throw new ProjectTemplateOclFileException(oclExceptions, projectTemplates);

            return projectTemplates;
        }

        /// <summary>
        /// Extracts a project template slug from a git file path, or returns null if the path doesn't match the
        /// project template OCL file pattern.
        /// </summary>
        internal static ProjectTemplateSlug? TryExtractSlugFromTemplatePath(string filePath, string baseOclPath)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            // Project templates always use forward slashes in git paths. Normalize in case the OS provider uses backslashes.
            var path = filePath.Replace('\\', '/');
            // A null base path stays null here and is treated like an empty one below.
            var basePath = baseOclPath?.Replace('\\', '/');

            // The base path is typically "" for project templates (they tend not to be project persisted).
            // If it is a project persisted template the base path would be "some/nested/path/" and then template would be "some/nested/path/project-templates/{slug}/template.ocl".
            // We still look for the "project-templates/" folder so empty base path works for normal templates.
            var expectedPrefix = string.IsNullOrEmpty(basePath) ? $"{ProjectTemplateOclFileInfo.FolderName}/" : $"{basePath.TrimEnd('/')}/{ProjectTemplateOclFileInfo.FolderName}/";
            // Example: with an empty base path the prefix is project-templates/, so
            // project-templates/my-app/template.ocl passes. With base some/path/ the prefix is
            // some/path/project-templates/. The match ignores case.
            if (!path.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
                return null;

            var remainder = path[expectedPrefix.Length..];
            var slashIndex = remainder.IndexOf('/');
            // Rejects a remainder with no further folder, and also an empty slug, as in
            // project-templates//template.ocl where the slash sits at index 0.
            if (slashIndex <= 0)
                return null;

            var slug = remainder[..slashIndex];
            var fileName = remainder[(slashIndex + 1)..];
            // Example: my-app/template.ocl splits into slug my-app and file name template.ocl,
            // which matches. a/b/template.ocl gives slug a and file name b/template.ocl, which
            // does not, so deeper nesting is ignored.
            if (!fileName.Equals($"{FileName}.ocl", StringComparison.OrdinalIgnoreCase))
                return null;

            return slug.ToProjectTemplateSlug();
        }

        public async Task<ProjectTemplate?> ReadOclDocument(ProjectTemplateIdentifier id, GitDocumentContext context,
            GitRef gitRef,
            IReadOnlyFileSystem fileSystem, CancellationToken cancellationToken)
        {
            var slug = GetSlugFromContext(context, id);

            var fileInfo = ProjectTemplateOclFileInfo.FromFileName(FileName, slug);
            var text = await fileSystem.GetFileText(fileInfo.FullPath, cancellationToken);
            return await handler.FromOcl<ProjectTemplate>(text, context, gitRef, fileInfo, cancellationToken);
        }

        public async Task WriteOclDocument(ProjectTemplate document, GitDocumentContext context,
            IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            var slug = GetSlugFromContext(context, document.Id);
            var fileInfo = ProjectTemplateOclFileInfo.FromFileName(FileName, slug);
            var text = await handler.ToOcl(document, context, fileInfo, cancellationToken);
            await fileSystem.WriteFile(fileInfo.FullPath, text, cancellationToken);
        }

        public async Task RemoveOclDocument(ProjectTemplate document, IReadWriteVirtualFileSystem fileSystem,
            CancellationToken cancellationToken)
        {
            // Removal receives no context, so the folder comes from the document id's slug.
            var fileInfo = ProjectTemplateOclFileInfo.FromFileName(FileName, document.Id.Slug);
            await fileSystem.DeleteFile(fileInfo.FullPath, cancellationToken);
        }

        private static ProjectTemplateSlug GetSlugFromContext(GitDocumentContext context, ProjectTemplateIdentifier id)
        {
            // Example: a ProjectTemplateGitDocumentContext with slug alpha gives alpha for any id;
            // any other context gives id.Slug.
            return context is ProjectTemplateGitDocumentContext projectTemplateContext ? projectTemplateContext.ProjectTemplateSlug : id.Slug;
        }
    }
}
