/*
 * Types that list attachment references. The encrypted variant declares a static abstract
 * directory name, which each implementing type supplies and generic code reads through the type
 * parameter without needing an instance.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Attachments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Model
{
    public interface IHaveAttachments
    {
        IEnumerable<AttachmentReference> AttachmentReferences { get; }
    }

    public interface IHaveEncryptedAttachments : IHaveAttachments
    {
        static abstract string EncryptedAttachmentDirectoryName { get; }
    }
}
