/*
 * Checks API key expiry warnings against a fixed clock. The scheduled raiser moves each key to the
 * warning level it has reached, raises one event per change, and saves only the keys that changed.
 * Key builds a key that expires the given number of days after Now.
 */
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.ScheduledJobs.Jobs.ExpiryWarning;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Time;
using ApiKey = Octopus.Core.Model.Users.ApiKey;
using ExpirationWarning = Octopus.Core.Model.ExpirationWarning;
using User = Octopus.Core.Model.Users.User;

namespace Octopus.Tests.Server;

public class ExpiryWarningTests
{
    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    static ApiKey Key(int daysLeft) => ApiKey.GenerateFor(new UserId("Users-1"), "CI", Now.AddDays(daysLeft), out _);

    [Fact]
    public async Task Api_key_expiry_job_raises_one_event_per_new_warning_level_and_saves_the_key_after_it()
    {
        var clock = Substitute.For<IClock>();
        clock.GetUtcTime().Returns(Now);
        var soon = Key(5);
        var later = Key(15);
        var alreadyWarned = Key(6);
        // Updating this key's warning at Now beforehand leaves the job nothing new to do for it,
        // so it must be neither reported nor saved.
        alreadyWarned.TryUpdateExpirationWarning(Now);
        var apiKeys = Substitute.For<IDocumentStore<ApiKey, string>>();
        // The stub builds a fresh queryable on each call; the key with 30 days left is far enough
        // off that it gets no warning.
        apiKeys.Query().Returns(_ => new[] { soon, later, alreadyWarned, Key(30) }.AsQueryable());
        var users = Substitute.For<IDocumentStore<User, UserId>>();
        users.GetAsync(Arg.Any<UserId>(), Arg.Any<CancellationToken>()).Returns(new User(new UserId("Users-1")));
        var events = Substitute.For<IRawEventStore>();

        await new ApiKeyExpiryEventRaiser(clock, events, apiKeys, users, Substitute.For<IOctopusQueryExecutor>(), Substitute.For<Serilog.ILogger>())
            .RaiseExpiryEvents(CancellationToken.None);

        Assert.Equal((ExpirationWarning.SecondWarning, ExpirationWarning.FirstWarning), (soon.ExpirationWarning, later.ExpirationWarning));
        // The EventBuilder is the second argument of each event-store call, so its categories show
        // what was raised and in what order.
        var categories = events.ReceivedCalls().Select(c => ((EventBuilder<ApiKey>)c.GetArguments()[1]!).Category).ToArray();
        Assert.Equal(new[] { EventCategory.ApiKeyExpirySecondWarning, EventCategory.ApiKeyExpiryFirstWarning }, categories);
        await apiKeys.Received(1).Update(soon, Arg.Any<CancellationToken>());
        await apiKeys.Received(1).Update(later, Arg.Any<CancellationToken>());
        await apiKeys.DidNotReceive().Update(alreadyWarned, Arg.Any<CancellationToken>());
    }

    [Fact]
    public void Api_key_warnings_only_move_forward_and_only_a_warned_key_makes_an_expiry_event()
    {
        var key = Key(1);
        // Two days on, the one-day key has passed its expiry and the update succeeds; asking again
        // at the earlier time throws, because warnings only move forward.
        Assert.True(key.TryUpdateExpirationWarning(Now.AddDays(2)));
        Assert.Throws<InvalidOperationException>(() => key.TryUpdateExpirationWarning(Now));

        var @event = ApiKeyExpiryEventFactory.Create(key, new User(new UserId("Users-1")));

        Assert.Equal(EventCategory.ApiKeyExpired, @event.Category);
        // A key with 40 days left that was never warned cannot produce an expiry event.
        Assert.Throws<InvalidOperationException>(() => ApiKeyExpiryEventFactory.Create(Key(40), new User(new UserId("Users-1"))));
    }
}
