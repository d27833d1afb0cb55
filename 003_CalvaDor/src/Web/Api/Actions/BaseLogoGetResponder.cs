/*
 * Serves the logo image of a document loaded by id, with ETag-based caching. ExecuteRegistered
 * loads the document inside a transaction, then either serves the fixed default bytes or streams
 * the stored attachment. Both paths go through ReturnLogo. It answers 304 Not Modified when the
 * request's If-None-Match matches the computed ETag, and otherwise sends the image with that ETag
 * and a cache-forever header. Subclasses can call the protected helpers directly to serve other
 * logos.
 */
using System;
using System.IO;
using Nancy;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class BaseLogoGetResponder<TDocument, TReponderType> : CustomActionWithIdResponder<TReponderType>
        where TDocument : class, IHaveLogo, IDocument
        where TReponderType : CustomActionResponder<TReponderType>
    {
        static readonly FileRegistration LogoResponse = RegisterFileResponse("image/png");
        static readonly StatusCodeRegistration NotModifiedResponse = RegisterResponse(HttpStatusCode.NotModified);
        readonly IOctopusRelationalStore store;
        readonly IAttachmentStore attachmentStore;
        readonly byte[] defaultLogo;
        readonly bool checkPermissions;

        public BaseLogoGetResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore, byte[] defaultLogo, bool checkPermissions = true)
        {
            this.store = store;
            this.attachmentStore = attachmentStore;
            this.defaultLogo = defaultLogo;
            this.checkPermissions = checkPermissions;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            using (var transaction = store.BeginTransaction())
            {
                // When checkPermissions is false, the load runs as a user with all permissions, so
                // the logo is returned whatever the caller's rights.
                var model = (checkPermissions ? transaction : transaction.AsUserWithAllPermissions()).LoadRequired<TDocument>(id);

                if (model.LogoAttachmentKey == null)
                {
                    // Every document without an attachment key shares the default logo, and its
                    // ETag is always the constant string passed here. A client that has cached it
                    // once then gets 304 on later requests.
                    return ReturnTemporarilyStaticLogo(defaultLogo, "defaultLogo");
                }

                return ReturnDynamicLogo(model);
            }
        }

        protected IResponseProvider ReturnTemporarilyStaticLogo(byte[] logo, string name)
        {
            return ReturnLogo(name, () => Response.AsBytes(() => new MemoryStream(logo), "image/svg+xml"));
        }

        protected IResponseProvider ReturnDynamicLogo(IHaveLogo model)
        {
            var lastWriteTimestamp = GetLastWriteTimestamp(model);
            //We combine the last write timestamp of the logo in the file system and the key for the attachment of the logo
            //to be safe. In the case of restoring or erasing a database that has the same logo key, we would return the
            //same etag (which would be the logo key) even though the logo is different.
            var serverETag = $"{lastWriteTimestamp}-{model.LogoAttachmentKey}";
            return ReturnLogo(serverETag, () => Response.FromStream(attachmentStore.Get(model.LogoAttachmentKey), model.LogoAttachmentMimeType));
        }

        protected IResponseProvider ReturnLogo(string serverETag, Func<Response> logoResponseGenerator)
        {
            if (!ETagHelper.Matches(Request.Headers.IfNoneMatch, serverETag))
            {
                // The generator runs only when the ETag does not match, so the attachment stream
                // is opened only when a body is actually sent.
                return LogoResponse.Response(logoResponseGenerator().WithETag(serverETag).WithCacheForever());
            }

            return NotModifiedResponse.Response();
        }

        string GetLastWriteTimestamp(IHaveLogo model)
        {
            // Reads the last write time of the attachment's file and formats it with the
            // round-trip "O" pattern, giving a stable string to prefix the ETag.
            return attachmentStore.QueryFileDirectly(model.LogoAttachmentKey, File.GetLastWriteTime).ToString("O");
        }
    }
}
