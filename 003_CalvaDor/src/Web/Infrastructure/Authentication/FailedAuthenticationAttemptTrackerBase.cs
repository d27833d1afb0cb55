/*
 * Tracks failed logins per IP address in memory and decides, before each new attempt, whether to
 * allow it, slow it down or ban it, writing success, failure and ban events to the event store.
 * BeforeAttempt first checks an in-memory ban map keyed by a subclass-built key, then reads that
 * IP address's recent failures and applies the subclass's ShouldBan and ShouldGoSlow rules.
 * RecordFailure adds to the tracked attempts and RecordSuccess clears them for the address. A
 * timer drops expired bans and evicts attempts older than the tracking window. One lock guards
 * both in-memory collections, because the timer, the record methods and BeforeAttempt reach them
 * from different threads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public abstract class FailedAuthenticationAttemptTrackerBase : IDisposable
    {
        /// <summary>
        /// Replaces a null IP address in every tracking call, so all requests without an address
        /// share one set of tracked attempts.
        /// </summary>
        public const string UnknownIpAddress = "<unkown>";

        readonly ILogger logger;
        readonly IClock clock;
        readonly IRawEventStore eventStore;
        readonly IRawRelationalStore relationalStore;

        /// <summary>
        /// The cleanup runs every 30 seconds, a ban lasts 10 minutes, and failures older than 10
        /// minutes are ignored by BeforeAttempt and later evicted.
        /// </summary>
        readonly TimeSpan timeBetweenGarbageCollects = TimeSpan.FromSeconds(30);
        readonly TimeSpan timeToBan = TimeSpan.FromMinutes(10);
        readonly TimeSpan timeToTrackInvalidLogins = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Guards both activeBans and trackedAttempts; every read or write of either takes it.
        /// </summary>
        readonly object @lock = new();
        /// <summary>
        /// Maps a subclass-built key to the instant its ban ends; an entry is removed by
        /// BeforeAttempt or by the timer once that instant has passed.
        /// </summary>
        readonly Dictionary<string, DateTimeOffset> activeBans = new();
        readonly FailedAuthenticationAttempts trackedAttempts;
        readonly Timer timer;
        /// <summary>
        /// Lets only one BeforeAttempt run at a time across its awaits, which a lock cannot span; a
        /// second caller for the same key waits, then finds the ban the first one added and returns
        /// Ban without storing another event.
        /// </summary>
        readonly SemaphoreSlim semaphoreSlim = new(1, 1);

        protected FailedAuthenticationAttemptTrackerBase(
            ILogger logger,
            IClock clock,
            IRawEventStore eventStore,
            IRawRelationalStore relationalStore)
        {
            this.logger = logger;
            this.clock = clock;
            this.eventStore = eventStore;
            this.relationalStore = relationalStore;
            trackedAttempts = new FailedAuthenticationAttempts(clock);
            // The one-argument Timer constructor does not start the timer; Change schedules the
            // first run after 30 seconds and then every 30 seconds.
            timer = new Timer(GarbageCollect);
            timer.Change(timeBetweenGarbageCollects, timeBetweenGarbageCollects);
        }

        /// <summary>
        /// Returns Ban for an unexpired ban or a newly issued one, Allow when the address has no
        /// tracked failures, and otherwise GoSlow or Allow from the subclass rule.
        /// </summary>
        public async Task<InvalidLoginAction> BeforeAttempt(string ipAddress, string identifier, Func<string,  DateTimeOffset, EventBuilder> buildEvent, CancellationToken cancellationToken)
        {
            var now = clock.GetUtcTime();
            var key = Key(ipAddress, identifier);

            await semaphoreSlim.WaitAsync(cancellationToken);

            try
            {
                lock (@lock)
                {
                    // An expired ban is removed here and the attempt is then judged afresh on the
                    // tracked failures.
                    if (activeBans.TryGetValue(key, out var banUntil))
                    {
                        if (now < banUntil)
                        {
                            return InvalidLoginAction.Ban;
                        }

                        activeBans.Remove(key);
                    }
                }

                List<FailedAuthenticationAttempt> attempts;
                lock (@lock)
                {
                    // Failures are looked up by IP address alone, not by the key, so the subclass
                    // rules see failures for every identifier tried from that address.
                    if (!trackedAttempts.TryGetAuthenticationAttemptsFromIpAddress(ipAddress ?? UnknownIpAddress, out attempts))
                    {
                        return InvalidLoginAction.Allow;
                    }

                    // Copying under the lock lets the filtering below run unlocked while other
                    // threads keep changing the tracked list.
                    attempts = attempts.ToList();
                }

                // With now at 12:11 the cutoff is 12:01, so a failure at 12:00 is dropped and one
                // at 12:05 is counted.
                var cutoff = now.Subtract(timeToTrackInvalidLogins);

                var list = attempts
                    .Where(a => a.DateTimeAttempted > cutoff)
                    .ToList();

                // Ban is tested before GoSlow, so a count that meets both thresholds bans.
                if (ShouldBan(identifier, list))
                {
                    var banUntilNow = now.Add(timeToBan);

                    // store the ban event (if this fails, we don't want to add to the active bans)
                    using (var transaction = await relationalStore.BeginTransactionAsync(nameof(FailedAuthenticationAttemptTrackerBase) + "." + nameof(BeforeAttempt), cancellationToken, IsolationLevel.ReadCommitted))
                    {
                        await eventStore.StoreAsync(transaction, buildEvent.Invoke(key, banUntilNow), cancellationToken);
                        await transaction.CommitAsync(cancellationToken);
                    }

                    lock (@lock)
                    {
                        activeBans[key] = banUntilNow;
                    }

                    // we measure in minutes, so there's no need to track after a ban is issued
                    // since multiple threads can continue sneaking through with attempts until the ban
                    // takes, just make sure no new data is entered here
                    lock (@lock)
                    {
                        trackedAttempts.StopTrackingIpAddress(ipAddress ?? UnknownIpAddress);
                    }

                    return InvalidLoginAction.Ban;
                }

                return ShouldGoSlow(identifier, list)
                    ? InvalidLoginAction.GoSlow
                    : InvalidLoginAction.Allow;
            }
            finally
            {
                semaphoreSlim.Release();
            }
        }

        protected abstract bool ShouldGoSlow(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow);
        protected abstract bool ShouldBan(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow);

        /// <summary>
        /// The failure event is stored and committed before the attempt is tracked, so if storing
        /// throws, the failure is not counted.
        /// </summary>
        public void RecordFailure(string identifier, string ipAddress)
        {
            StoreLoginFailedEvent(identifier, ipAddress ?? UnknownIpAddress);

            lock (@lock)
            {
                trackedAttempts.Track(ipAddress ?? UnknownIpAddress, identifier);
            }
        }

        public void RecordSuccess(UserId userId, string username, string ipAddress, string identityEstablishedWith)
        {
            StoreLoginSucceededEvent(userId, username, ipAddress ?? UnknownIpAddress, identityEstablishedWith);

            lock (@lock)
            {
                trackedAttempts.StopTrackingIpAddress(ipAddress ?? UnknownIpAddress);
            }
        }

        protected void StoreLoginSucceededEvent(UserId userId, string username, string ipAddress,
            string identityEstablishedWith)
        {
            using var transaction = relationalStore.BeginTransaction(nameof(FailedAuthenticationAttemptTrackerBase) + "." + nameof(StoreLoginSucceededEvent), IsolationLevel.ReadCommitted);

            var eventBuilder = Event.Build(EventCategory.LoginSucceeded)
                .FromIpAddress(ipAddress)
                .Append("Login succeeded for ")
                .AppendReference(username, userId)
                .Append($" from {ipAddress}")
                .WithIdentityEstablishedWith(identityEstablishedWith)
                .WithUsername(username)
                .WithUserId(userId);

            eventStore.Store(transaction, eventBuilder);
            transaction.Commit();
        }

        void StoreLoginFailedEvent(string identifier, string ipAddress)
        {
            // An API key is cut to its prefix plus KeyCharactersToReveal characters and followed
            // by eight bullets before it goes into the event; Math.Min keeps a shorter identifier
            // from overrunning. Only this local copy changes, so RecordFailure still tracks the
            // full identifier.
            if (identifier.StartsWith(ApiKey.Prefix))
            {
                identifier = identifier[..Math.Min(identifier.Length, ApiKey.Prefix.Length + ApiKey.KeyCharactersToReveal)] + new string('•', 8);
            }

            using var transaction = relationalStore.BeginTransaction(nameof(FailedAuthenticationAttemptTrackerBase) + "." + nameof(StoreLoginFailedEvent), IsolationLevel.ReadCommitted);

            var eventBuilder = Event.Build(EventCategory.LoginFailed)
                .FromIpAddress(ipAddress)
                .Append($"Login failed for {identifier} from {ipAddress}")
                .WithUsername(identifier);

            eventStore.Store(transaction, eventBuilder);
            transaction.Commit();
        }

        protected abstract string Key(string ipAddress, string identifier);

        void GarbageCollect(object state)
        {
            try
            {
                // Stopping the timer keeps a slow run from overlapping the next tick; the finally
                // block restarts it even after an exception.
                timer.Change(Timeout.Infinite, Timeout.Infinite);

                var now = clock.GetUtcTime();

                var cutoff = now.Subtract(timeToTrackInvalidLogins);

                lock (@lock)
                {
                    // Keys are collected into a list first because removing from a dictionary
                    // while enumerating it throws.
                    var keysToBeRemoved = activeBans
                        .Where(pair => now > pair.Value)
                        .Select(pair => pair.Key)
                        .ToList();

                    foreach (var key in keysToBeRemoved)
                    {
                        logger.Debug("Ban has expired: {Key}", key);
                        activeBans.Remove(key);
                    }

                    // Returns the entries evicted as older than the cutoff; each is logged and
                    // also removed from activeBans if present there.
                    var expiredAuthenticationAttempts = trackedAttempts.EvictFailedAttempts(cutoff);

                    foreach (var expiredAuthenticationAttempt in expiredAuthenticationAttempts)
                    {
                        logger.Debug("Invalid login counter has expired: {Key}", expiredAuthenticationAttempt);
                        activeBans.Remove(expiredAuthenticationAttempt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an exception from escaping the timer callback.
                logger.Error(ex, "There was a problem when attempting to garbage collect failed login attempts");
            }
            finally
            {
                timer.Change(timeBetweenGarbageCollects, timeBetweenGarbageCollects);
            }
        }

        /// <summary>
        /// Disposing the timer stops further cleanup runs.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
