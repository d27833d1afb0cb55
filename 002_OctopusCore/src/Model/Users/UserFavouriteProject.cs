/*
 * Defines a relational record that marks one project as a favourite for one user within a space.
 * It comes with a string-backed id type, a null-preserving string conversion for that id, and the
 * Entity Framework mapping that keys rows by Id and uses DataVersion as a row version.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Users
{
    [UniqueConstraint("UserFavouriteProject_UserIdProjectIdUnique", "A favourite project for this user already exists.", new []{ UserFavouriteProjectEntityType.UserFavouriteProject })]
    [SkipAutomaticAuditing]
    [Table(UserFavouriteProjectEntityType.UserFavouriteProject)]
    public class UserFavouriteProject : Aggregate, IDocument<UserFavouriteProjectId>, IMayHaveSpace
    {
        // All four values are set only here; the private setters leave no public way to change
        // them afterwards.
        public UserFavouriteProject(
            UserFavouriteProjectId id,
            SpaceId spaceId,
            UserId userId,
            ProjectId projectId)
        {
            Id = id;
            SpaceId = spaceId;
            UserId = userId;
            ProjectId = projectId;
        }
        
        public UserFavouriteProjectId Id { get; private set; }

        public string Name => string.Empty; // No longer required as this is predominantly a relational domain

        public SpaceId SpaceId { get; private set; }
        
        public UserId UserId { get; private set; }

        public ProjectId ProjectId { get; private set; }
    }

    public class UserFavouriteProjectId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        /// <summary>
        /// Internal, so code outside this assembly gets ids through ToUserFavouriteProjectId.
        /// </summary>
        internal UserFavouriteProjectId(string value) : base(value)
        {
        }
    }
    
    public static class UserFavouriteProjectIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static UserFavouriteProjectId? ToUserFavouriteProjectId(this string? value)
        {
            // Null in gives null out, matching the NotNullIfNotNull contract; any other string is
            // wrapped as is.
            return value == null ? null : new(value);
        }
    }
    
    class UserFavouriteProjectEntityTypeConfiguration : IEntityTypeConfiguration<UserFavouriteProject>
    {
        public void Configure(EntityTypeBuilder<UserFavouriteProject> builder)
        {
            builder.HasKey(x => x.Id);
            // Marks DataVersion as a concurrency token that the database updates on each write, so
            // a save made from a stale copy fails instead of overwriting.
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
