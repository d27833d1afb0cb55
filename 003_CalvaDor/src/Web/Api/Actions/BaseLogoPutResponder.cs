/*
 * Replaces or removes the logo attached to a document loaded by id. Within one transaction it
 * loads the document and lets subclasses veto the request through RejectAction. It then validates
 * the uploaded bytes as an image, deletes any existing attachment and stores the new one if a file
 * was sent. Finally it updates and commits the document. A request with no file therefore clears
 * the logo.
 */
using System;
using System.Linq;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class BaseLogoPutResponder<TDocument, TReponderType> : CustomActionWithIdResponder<TReponderType>
        where TDocument : class, IHaveLogo, IDocument
        where TReponderType : CustomActionResponder<TReponderType>
    {
        static readonly StatusCodeRegistration OkRegistration = RegisterResponse(Nancy.HttpStatusCode.OK);
        static readonly BadRequestRegistration RejectionResponse = RegisterBadRequest("Action rejected.");
        static readonly BadRequestRegistration InvalidImageResponse = RegisterBadRequest("Invalid image provided.");

        readonly IOctopusRelationalStore store;
        readonly IAttachmentStore attachmentStore;

        public BaseLogoPutResponder(IOctopusRelationalStore store, IAttachmentStore attachmentStore)
        {
            this.store = store;
            this.attachmentStore = attachmentStore;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            using (var transaction = store.BeginTransaction())
            {
                // SingleOrDefault yields null when no file was uploaded and throws if more than
                // one was sent.
                var file = Request.Files.SingleOrDefault();
                var model = transaction.LoadRequired<TDocument>(id);

                string rejectionMessage;
                if (RejectAction(model, out rejectionMessage))
                {
                    return RejectionResponse.Response(rejectionMessage);
                }

                // The format is detected from the file contents rather than the declared content
                // type. An unrecognised image is rejected here, before the document or its
                // attachment is changed.
                var imageFormat = file != null ? ImageFormatDetection.GetContentType(file.Value) : null;
                if (file != null && imageFormat == null)
                {
                    return InvalidImageResponse.Response();
                }

                if (model.LogoAttachmentKey != null)
                {
                    attachmentStore.Delete(model.LogoAttachmentKey);
                    model.LogoAttachmentKey = null;
                    model.LogoAttachmentMimeType = null;
                }

                if (file != null)
                {
                    model.LogoAttachmentKey = AttachmentKeyGenerator.For(model, true);
                    // The client's content type is kept when it starts with image/. Otherwise it
                    // is built from the detected format, so an upload sent as
                    // application/octet-stream whose format is detected as PNG is stored as
                    // image/png.
                    model.LogoAttachmentMimeType = IsImageContentType(file.ContentType) ? file.ContentType : ("image/" + imageFormat.ToLowerInvariant());
                    attachmentStore.Put(model.LogoAttachmentKey, file.Value);
                }

                transaction.Update(model);

                transaction.Commit();

                return UploadCompatible(OkRegistration.Response());
            }
        }

        /// <summary>
        /// Hook for subclasses. Returning true ends the request with a 400 carrying the message,
        /// before any attachment is touched.
        /// </summary>
        protected virtual bool RejectAction(TDocument model, out string rejectionMessage)
        {
            rejectionMessage = null;
            return false;
        }

        static bool IsImageContentType(string contentType)
        {
            return contentType != null && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
