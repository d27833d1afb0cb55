/*
 * Stores per-user onboarding state: when the welcome dialog and the target tag concept callout
 * were dismissed. A record is created either empty, through the parameterless constructor used by
 * JSON deserialization, or for a user with both dates preset. The Change methods then overwrite
 * single dates.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Users
{
    [SkipAutomaticAuditing]
    public class UserOnboarding : Aggregate, IDocument<UserOnboardingId>
    {
        public UserOnboarding(UserOnboardingId id, IUser user)
        {
            Id = id;
            // The user's id is read through the IId<UserId> interface, so the user object must
            // implement it or the cast throws InvalidCastException.
            UserId = ((IId<UserId>)user).Id;
        }

        [JsonConstructor]
        public UserOnboarding()
        {
        }

        public static UserOnboarding CreateWithDefaultDismissedDates(UserOnboardingId id, IUser user)
        {
            // Midnight on 1 January 1900 at UTC offset zero gives both dates a non-null value,
            // whereas the plain constructor leaves them null.
            var startEpoch = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);

            var userOnboarding = new UserOnboarding(id, user);

            userOnboarding.ChangeWelcomeDialogDismissedDate(startEpoch);
            userOnboarding.ChangeTargetTagNewConceptCalloutDismissedDate(startEpoch);

            return userOnboarding;
        }

        public void ChangeWelcomeDialogDismissedDate(DateTimeOffset date)
        {
            WelcomeDialogDismissedDate = date;
        }

        public void ChangeTargetTagNewConceptCalloutDismissedDate(DateTimeOffset date)
        {
            TargetTagNewConceptCalloutDismissedDate = date;
        }

        public UserOnboardingId Id { get; private set; }
        public string Name => string.Empty; // No longer required as this is predominantly a relational entity
        public UserId UserId { get; private set; }
        public DateTimeOffset? WelcomeDialogDismissedDate { get; private set; }
        public DateTimeOffset? TargetTagNewConceptCalloutDismissedDate { get; private set; }
    }

    class UserOnboardingEntityTypeConfiguration : IEntityTypeConfiguration<UserOnboarding>
    {
        public void Configure(EntityTypeBuilder<UserOnboarding> builder)
        {
            // DataVersion acts as a database-generated concurrency token for this entity.
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
