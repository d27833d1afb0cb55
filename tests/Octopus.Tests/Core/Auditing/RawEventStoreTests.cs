/*
 * Checks RawEventStore's order of work when an event's insert fails. The exception from the
 * session's InsertAsync must reach the caller of StoreAsync, and the audit streamer must not
 * receive an EventRaised call. Every collaborator is an NSubstitute substitute, so only the
 * faulted insert and those two outcomes matter.
 */
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Auditing;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Time;
using ApiKey = Octopus.Core.Model.Users.ApiKey;

namespace Octopus.Tests.Core.Auditing;

public class RawEventStoreTests
{
    [Fact]
    public async Task An_event_for_a_model_whose_insert_fails_is_not_sent_to_the_audit_stream()
    {
        var streamer = Substitute.For<IAuditStreamer>();
        var principal = Substitute.For<IOctopusPrincipalProvider>();
        principal.UserId.Returns(new UserId("Users-1"));
        var session = Substitute.For<IRawWriteQueryExecutor>();
        // Each InsertAsync call returns an already faulted task, so the store meets this
        // InvalidOperationException at the insert, and the ThrowsAsync below expects that same
        // type to come out.
        session.InsertAsync(Arg.Any<Event>(), Arg.Any<CancellationToken>()).Returns(Task.FromException(new InvalidOperationException("insert failed")));
        var store = new RawEventStore(Substitute.For<IIdAllocator>(), Substitute.For<IClock>(), streamer, principal,
            Substitute.For<IAutomationContext>(), Substitute.For<IDocumentDiffGenerator>(), Substitute.For<Serilog.ILogger>());
        var key = ApiKey.GenerateFor(new UserId("Users-1"), "CI", DateTimeOffset.UtcNow.AddDays(5), out _);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.StoreAsync<ApiKey, string>(session, new EventBuilder(EventCategory.ApiKeyExpired, new SpaceId("Spaces-1")).ForModel(key), CancellationToken.None));

        // This is checked after the throw: an event whose insert failed must never be streamed, so
        // EventRaised must not have been called with any event.
        streamer.DidNotReceive().EventRaised(Arg.Any<Event>());
    }
}
