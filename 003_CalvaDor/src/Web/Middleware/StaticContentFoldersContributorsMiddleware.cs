/*
 * Serves static files embedded in assemblies, with the folders supplied by contributors. Per
 * request it builds a chain of ASP.NET StaticFileMiddleware instances, one per contributed folder.
 * Each reads from its own EmbeddedFileProvider, which maps URL paths to manifest resource names.
 * The first folder holding the file serves it; when none does, the chain falls through to the next
 * middleware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;
using Octopus.Time;

namespace CalvaDor.Web.Middleware
{
    class StaticContentFoldersContributorsMiddleware
    {
        private readonly RequestDelegate next;
        private readonly ILoggerFactory loggerFactory;
        private readonly IWebHostEnvironment hostingEnv;
        private readonly IEnumerable<IContributesStaticContentFolders> staticContentFoldersContributors;
        private readonly IClock clock;

        public StaticContentFoldersContributorsMiddleware(RequestDelegate next,
                                                          ILoggerFactory loggerFactory,
                                                          IWebHostEnvironment hostingEnv,
                                                          IEnumerable<IContributesStaticContentFolders> staticContentFoldersContributors,
                                                          IClock clock)
        {
            this.next = next;
            this.loggerFactory = loggerFactory;
            this.hostingEnv = hostingEnv;
            this.staticContentFoldersContributors = staticContentFoldersContributors;
            this.clock = clock;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // A fresh pipeline per request gives each request its own position counter.
            // Contributors are also re-enumerated and providers re-created on every request.
            var pipeline = new StaticFilePipelineMiddleware(next);
            foreach (var embeddedResourceFolder in staticContentFoldersContributors.SelectMany(p => p.GetStaticContentFolders()))
            {
                var options = StaticFileOptionsFactory.Create();
                options.FileProvider = new EmbeddedFileProvider(clock, embeddedResourceFolder.Assembly, embeddedResourceFolder.Namespace);
                // Leading slashes and dots are trimmed from the virtual directory and a single
                // slash is put back, so "/./assets" becomes "/assets".
                var virtualDirectory = embeddedResourceFolder.VirtualDirectory.TrimStart('/', '.');
                // An empty virtual directory serves that folder at the site root.
                options.RequestPath = virtualDirectory.Length == 0 ? PathString.Empty : new PathString("/" + virtualDirectory);
                // Each middleware's next delegate advances the shared pipeline, so a miss in one
                // folder tries the next folder in contributor order.
                pipeline.Add(new StaticFileMiddleware((ctx) => pipeline.Next(ctx), hostingEnv, Options.Create(options), loggerFactory));
            }

            // Start resets the position and runs the first folder, or the outer next directly when
            // no folders were contributed.
            await pipeline.Start(context);
        }

        /// <summary>
        /// Chains the static file middlewares by index. Each Next call runs the middleware at
        /// currentIndex and moves the index forward; after the last one it calls the outer next.
        /// </summary>
        class StaticFilePipelineMiddleware
        {
            readonly RequestDelegate next;
            /// <summary>
            /// Position of the next middleware to run; because it is mutable, one instance serves
            /// one request.
            /// </summary>
            int currentIndex;
            readonly List<StaticFileMiddleware> innerMiddleWares = new List<StaticFileMiddleware>();

            public StaticFilePipelineMiddleware(RequestDelegate next)
            {
                this.next = next;
            }

            public void Add(StaticFileMiddleware middleware)
            {
                innerMiddleWares.Add(middleware);
            }

            public async Task Start(HttpContext context)
            {
                currentIndex = 0;
                await Next(context);
            }

            public async Task Next(HttpContext context)
            {
                if (currentIndex >= innerMiddleWares.Count)
                {
                    await next(context);
                }
                else
                {
                    // Post-increment moves the index before the middleware runs, so that
                    // middleware's own next call reaches the following one.
                    await innerMiddleWares[currentIndex++].Invoke(context);
                }
            }
        }

        /// <summary>
        /// Use in ASP.Net Core 2.1 to serve files embedded in a given assembly.
        /// Avoids the need for buildTask: EmbeddedFileCopy in csproj.
        /// Mimics AspNetCore.Mvc.RazorPages.Compilation.CompiledPageFileProvider.
        /// </summary>
        class EmbeddedFileProvider : IFileProvider
        {
            private readonly Assembly assembly;
            private readonly string baseNamespace;
            /// <summary>
            /// Reported as the last-modified time of every file this provider returns, which the
            /// static file middleware uses for its caching headers.
            /// </summary>
            private readonly DateTimeOffset lastModified;

            /// <summary>
            /// Slashes are left out because they have already been turned into dots before the
            /// check.
            /// </summary>
            private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars()
                .Where(c => c != '/' && c != '\\')
                .ToArray();

            public EmbeddedFileProvider(IClock clock, Assembly assembly, string baseNamespace)
            {
                if (assembly == null)
                {
                    throw new ArgumentNullException(nameof(assembly));
                }

                // A non-empty namespace gets a trailing dot, so resource names join as
                // "Namespace.file".
                this.baseNamespace = string.IsNullOrEmpty(baseNamespace) ? string.Empty : baseNamespace + ".";
                this.assembly = assembly;

                // Clock time at construction is the fallback when the assembly has no location or
                // its write time cannot be read.
                lastModified = clock.GetUtcTime();
                if (!string.IsNullOrEmpty(this.assembly.Location))
                {
                    try
                    {
                        lastModified = File.GetLastWriteTimeUtc(this.assembly.Location);
                    }
                    catch (PathTooLongException)
                    {
                        // Don't throw if assembly file path is too long.
                        // Nothing interesting to log, so left blank intentionally
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Don't throw if assembly file cannot be read, for example in a sandbox scenario.
                        // Nothing interesting to log, so left blank intentionally
                    }
                }
            }

            public IFileInfo GetFileInfo(string subpath)
            {
                // A null or empty path never maps to a resource.
                if (string.IsNullOrEmpty(subpath))
                {
                    return new NotFoundFileInfo(subpath);
                }

                // Relative paths starting with a leading slash okay
                var fileBuilder = new StringBuilder(this.baseNamespace.Length + subpath.Length);
                fileBuilder.Append(this.baseNamespace);
                if (subpath.StartsWith("/", StringComparison.Ordinal))
                {
                    fileBuilder.Append(subpath, startIndex: 1, count: subpath.Length - 1);
                }
                else
                {
                    fileBuilder.Append(subpath);
                }

                // Separator conversion starts after the namespace. For example, namespace
                // "My.Assets" with "/css/site.css" gives "My.Assets.css.site.css".
                for (var i = this.baseNamespace.Length; i < fileBuilder.Length; i++)
                {
                    if (fileBuilder[i] == '/' || fileBuilder[i] == '\\')
                    {
                        fileBuilder[i] = '.';
                    }
                }

                var path = fileBuilder.ToString();
                // Any invalid file-name character means the resource lookup is skipped.
                if (HasInvalidPathChars(path))
                {
                    return new NotFoundFileInfo(path);
                }

                // The file name comes from the original subpath, so "/css/site.css" is named
                // "site.css" even though the resource name is dotted.
                var name = Path.GetFileName(subpath);

                // Leading dots are stripped from the lookup name.
                var embeddedPath = path.Replace(
                    oldValue: "/",
                    newValue: ".")
                    .TrimStart('.');

                var resourceName = embeddedPath;
                // GetManifestResourceInfo returns null when the assembly has no resource with that
                // exact name.
                if (assembly.GetManifestResourceInfo(resourceName) == null)
                {
                    return new NotFoundFileInfo(name);
                }

                return new Microsoft.Extensions.FileProviders.Embedded.EmbeddedResourceFileInfo(assembly, resourceName, name, lastModified);
            }

            public IDirectoryContents GetDirectoryContents(string subpath)
            {
                // Directory listing is never supported; every directory reports not found.
                return NotFoundDirectoryContents.Singleton;
            }

            public Microsoft.Extensions.Primitives.IChangeToken Watch(string pattern)
            {
                // No change notifications are raised, because resources are read from the loaded
                // assembly.
                return NullChangeToken.Singleton;
            }

            // COPIE of Microsoft.AspNetCore.Razor\src\Microsoft.AspNetCore.Mvc.RazorPages\Compilation\CompiledPageFileProvider.cs
            private static bool HasInvalidPathChars(string path)
            {
                // True as soon as any character from the invalid set appears anywhere in the path.
                return path.IndexOfAny(InvalidFileNameChars) != -1;
            }
        }
    }
}
