/*
 * Keeps a record of a space after it is deleted, holding the space's id, name and logo reference
 * copied from the live Space by CreateFromSpace. The logo key and its MIME type are always changed
 * together, so the two stay paired. The class is marked to skip automatic auditing, and its EF
 * Core configuration class adds no mapping rules of its own.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Model.Spaces
{
    [SkipAutomaticAuditing]
    public class DeletedSpace : IDocument, IHaveLogo
    {
        /// <summary>
        /// Protected, so code outside the class hierarchy creates instances through
        /// CreateFromSpace. Both logo arguments may be null when the space had no logo.
        /// </summary>
        protected DeletedSpace(string id, string name, LogoAttachmentKey? logoAttachmentKey, LogoAttachmentMimeType? logoAttachmentMimeType)
        {
            Id = id;
            Name = name;

            LogoAttachmentKey = logoAttachmentKey;
            LogoAttachmentMimeType = logoAttachmentMimeType;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public LogoAttachmentKey? LogoAttachmentKey { get; private set; }

        public LogoAttachmentMimeType? LogoAttachmentMimeType { get; private set; }

        /// <summary>
        /// Copies the four values across at the moment of deletion. Later changes to the Space
        /// object do not reach this record.
        /// </summary>
        public static DeletedSpace CreateFromSpace(Space space)
        {
            return new DeletedSpace(space.Id, space.Name, space.LogoAttachmentKey, space.LogoAttachmentMimeType);
        }

        /// <summary>
        /// Clears the key and the MIME type together, so a record never keeps a MIME type without a
        /// logo key.
        /// </summary>
        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
        }

        /// <summary>
        /// Sets both logo values in one call, so a new key never carries the previous logo's MIME
        /// type.
        /// </summary>
        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
        }
    }

    public class DeletedSpaceEntityTypeConfiguration : IEntityTypeConfiguration<DeletedSpace>
    {
        public void Configure(EntityTypeBuilder<DeletedSpace> builder)
        {
        }
    }
}
