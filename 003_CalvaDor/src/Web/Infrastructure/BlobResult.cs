/*
 * Sends a stored blob to the client as a file download, then deletes it. The blob repository and
 * the framework's file-stream executor are taken from request services when the result runs, not
 * when it is built.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Infrastructure.Mediator.Blobs;

namespace CalvaDor.Web.Infrastructure
{
    public class BlobResult : FileResult
    {
        readonly BlobId id;

        /// <summary>
        /// contentType may be null; the null-forgiving operator passes it to the base unchanged.
        /// </summary>
        public BlobResult(BlobId id, string? contentType) : base(contentType!)
        {
            this.id = id;
        }
        
        public override async Task ExecuteResultAsync(ActionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            
            var executor = context.HttpContext.RequestServices.GetRequiredService<IActionResultExecutor<FileStreamResult>>();
            var blobRepository = context.HttpContext.RequestServices.GetRequiredService<IBlobRepository>();
            try
            {
                var stream = await blobRepository.Get(id, context.HttpContext.RequestAborted);
                var result = new FileStreamResult(stream, ContentType!)
                {
                    FileDownloadName = FileDownloadName,
                };

                await executor.ExecuteAsync(context, result);
            }
            finally
            {
                // The delete sits in finally and uses CancellationToken.None, so the blob is
                // removed even when the client aborts or the write throws. Each result therefore
                // consumes its blob.
                await blobRepository.Delete(id, CancellationToken.None);
            }
        }
    }
}
