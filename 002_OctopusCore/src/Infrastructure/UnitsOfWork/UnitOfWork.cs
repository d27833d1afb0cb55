/*
 * Coordinates one unit of work across a cached EF database context and Git document transactions.
 * Complete publishes domain events from changed aggregates in repeated passes, commits Git if it
 * was used, commits the database transaction if a context exists, and then runs OnCompleted
 * handlers, logging their failures. Abandon disposes the context instead. Dispose throws unless
 * one of the two ran first, and a tracing activity spans the object's whole life.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Model;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    public class UnitOfWork : IUnitOfWork
    {
        readonly ICachedOctopusDbContextProvider cachedDbContextProvider;
        /// <summary>
        /// Lets Complete see whether any Git work happened without forcing the Lazy factory below
        /// to be created.
        /// </summary>
        readonly ResolutionTracker<IGitTransactionFactory> gitTransactionFactoryTracker;
        readonly Lazy<IGitTransactionFactory> gitTransactionFactory;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly Lazy<IMediator> mediator;
        readonly IGitChangeTracker gitChangeTracker;
        readonly Serilog.ILogger logger;
        readonly ITransactionNamingService transactionNamingService;
        readonly IDomainEventBroker domainEventBroker;
        readonly IExecutionContextProvider executionContextProvider;
        string? name;

        /// <summary>
        /// Started as a field initializer, so it begins at construction; it is null when no
        /// listener samples it, and it is ended in Dispose.
        /// </summary>
        readonly Activity? activity = ActivitySources.Default.StartActivity(nameof(UnitOfWork), ActivityKind.Internal);

        public UnitOfWork(
            ICachedOctopusDbContextProvider cachedDbContextProvider,
            ResolutionTracker<IGitTransactionFactory> gitTransactionFactoryTracker,
            Lazy<IGitTransactionFactory> gitTransactionFactory,
            IGitTransactionMetadata gitTransactionMetadata,
            Lazy<IMediator> mediator,
            IGitChangeTracker gitChangeTracker,
            Serilog.ILogger logger,
            ITransactionNamingService transactionNamingService,
            IDomainEventBroker domainEventBroker,
            IExecutionContextProvider executionContextProvider)
        {
            this.cachedDbContextProvider = cachedDbContextProvider;
            this.gitTransactionFactoryTracker = gitTransactionFactoryTracker;
            this.gitTransactionFactory = gitTransactionFactory;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.mediator = mediator;
            this.gitChangeTracker = gitChangeTracker;
            this.logger = logger;
            this.transactionNamingService = transactionNamingService;
            this.domainEventBroker = domainEventBroker;
            this.executionContextProvider = executionContextProvider;
        }

        /// <summary>
        /// An explicit name from SetName wins; otherwise the naming service is asked on every read.
        /// </summary>
        public string Name => name ?? transactionNamingService.GetName();

        public bool IsCompleted { get; private set; }
        public bool IsAbandoned { get; private set; }

        /// <summary>
        /// Events from both EF and Git aggregates collect here until PublishDomainEvents sorts them
        /// by Sequence and publishes them.
        /// </summary>
        readonly List<SequencedDomainEvent> bufferedDomainEvents = new();

        public void SetName(string value)
        {
            name = value;
            executionContextProvider.AppendContext(value);
            if (activity != null && value != null)
            {
                activity.DisplayName = $"{nameof(UnitOfWork)}: {value}";
            }
            activity?.SetTag("octopus.unit_of_work.name", value);
        }

        public void DoNotTrace()
        {
            if (activity != null)
            {
                // Clears the Recorded flag, marking this activity as not sampled.
                activity.ActivityTraceFlags = ActivityTraceFlags.None;
            }
        }

        public async Task Complete(CancellationToken cancellationToken)
        {
            if (IsCompleted)
                throw new InvalidOperationException("Unit of work has already been completed (calling Complete multiple times).");
            if (IsAbandoned)
                throw new InvalidOperationException("Unit of work has already been abandoned.");

            // Runs before either commit, and keeps looping while handlers raise further events.
            await PublishDomainEvents(cancellationToken);

            // Git is committed before the database, so a failing database commit throws after the
            // Git commits have already been made.
            if (gitTransactionFactoryTracker.HasBeenResolved)
            {
                await CommitToGit(cancellationToken);
            }

            if (cachedDbContextProvider.CachedDbContext != null)
                await CommitTransaction(cachedDbContextProvider.CachedDbContext, cancellationToken);

            // Set before the handlers run, so a handler failure still leaves the unit completed
            // and Dispose will not throw.
            IsCompleted = true;

            try
            {
                // The commits above have already happened, so handler exceptions are only logged:
                // cancellation as a warning, anything else as an error.
                if (OnCompleted != null)
                    await OnCompleted(EventArgs.Empty, cancellationToken);
            }
            catch (OperationCanceledException e)
            {
                logger.Warning(e,
                    "Cancellation was requested before or during the OnCompleted handler in our {UnitOfWorkName}. Some side effects may not have been completed, including the sending of Message Bus events.",
                    nameof(UnitOfWork));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An exception was thrown from our OnCompleted handler in our {UnitOfWorkName}.",
                    nameof(UnitOfWork));
            }

            activity?.AddEvent(new ActivityEvent("Completed"));
        }

        internal async Task PublishDomainEvents(CancellationToken cancellationToken)
        {
            // Loops until a pass finds nothing buffered. For example, if pass one publishes two
            // events and a handler raises one more, pass two publishes that event and pass three
            // ends the loop.
            while (true)
            {
                var dbContext = cachedDbContextProvider.CachedDbContext;

                if (dbContext is not null) BufferDomainEventsFromChangedEfDocuments(dbContext);
                BufferDomainEventsFromChangedGitDocuments();

                if (bufferedDomainEvents.Count == 0) break;
                if (dbContext is not null) await dbContext.SaveChangesAsync(cancellationToken);

                // Merges the EF and Git events by Sequence number; OrderBy is stable, so equal
                // numbers keep the order in which they were collected.
                var domainEvents = bufferedDomainEvents.OrderBy(d => d.Sequence).Select(d => d.DomainEvent).ToArray();

                // The array is a snapshot, so clearing before publishing keeps any events buffered
                // during Publish for the next pass.
                bufferedDomainEvents.Clear();
                await domainEventBroker.Publish(domainEvents, cancellationToken);
            }
        }

        public async Task Abandon(CancellationToken cancellationToken)
        {
            if (IsCompleted)
                throw new InvalidOperationException("Unit of work has already been completed.");
            if (IsAbandoned)
                throw new InvalidOperationException("Unit of work has already been abandoned (calling Abandon multiple times).");

            // No events are published and nothing is committed here; the cached database context
            // is only disposed.
            await cachedDbContextProvider.DisposeAsync();

            IsAbandoned = true;
            activity?.AddEvent(new ActivityEvent("Abandoned"));

            await Task.CompletedTask;
        }

        public event Func<EventArgs, CancellationToken, Task>? OnCompleted;

        /// <summary>
        /// This method will be called immediately before a database transaction is going to be started
        /// </summary>
        public void NotifyStartingDatabaseTransaction()
        {
            activity?.AddEvent(new ActivityEvent("Starting Transaction"));
        }

        /// <summary>
        /// This method will be called immediately after a database transaction has been started
        /// </summary>
        public void NotifyStartedDatabaseTransaction(OctopusDbContext dbContext)
        {
            // A commit is about to happen, notify all aggregates that they are about to be persisted
            // so that they can add any outstanding domain events.
            dbContext.OnSaveChangesBeforeAccept = BufferDomainEventsFromChangedEfDocuments;
        }

        void BufferDomainEventsFromChangedEfDocuments(OctopusDbContext dbContext)
        {
            // Only aggregates that EF tracks in a state other than Unchanged contribute, so events
            // on an aggregate with no tracked change are not collected here.
            var eventsFromChangedAggregates = dbContext.ChangeTracker
                .Entries<IAggregate>()
                .Where(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
                .SelectMany(e => e.Entity.DomainEvents.GetAndClear());

            bufferedDomainEvents.AddRange(eventsFromChangedAggregates);
        }

        void BufferDomainEventsFromChangedGitDocuments()
        {
            // Unlike the EF path, every added, changed or deleted Git document that is an
            // aggregate contributes; for changed documents, Item2 of each pair supplies the
            // aggregate.
            var eventsFromAllAggregates = gitChangeTracker
                .GetAddedDocuments()
                .OfType<IAggregate>()
                .Concat(gitChangeTracker.GetChangedDocuments().Select(d => d.Item2).OfType<IAggregate>())
                .Concat(gitChangeTracker.GetDeletedDocuments().OfType<IAggregate>())
                .SelectMany(e => e.DomainEvents.GetAndClear());

            bufferedDomainEvents.AddRange(eventsFromAllAggregates);
        }

        async Task CommitToGit(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("CommitToGit", ActivityKind.Internal);
            var commitMessage = $"{gitTransactionMetadata.CommitMessage ?? "No commit message provided"}";
            // Transactions are committed one at a time. A null sha publishes nothing, and a thrown
            // commit stops the loop, leaving later transactions uncommitted.
            foreach (var (pathWithGitRef, gitDocumentTransaction) in gitTransactionFactory.Value.AllActiveTransactions())
            {
                var sha = await gitDocumentTransaction.Commit(commitMessage, cancellationToken);
                if (Equals(sha, null)) continue;

                // A project path puts its project id into the event; any other path produces an
                // event carrying only the sha.
                var message = pathWithGitRef is Model.Projects.ProjectPathWithGitRef projectPathWithGitRef
                    ? new CommitPushedEvent(sha, projectPathWithGitRef.ProjectId)
                    : new CommitPushedEvent(sha);

                await mediator.Value.Publish(message, cancellationToken);
            }
        }

        async Task CommitTransaction(OctopusDbContext dbContext, CancellationToken cancellationToken)
        {
            // Save any final changes made during this unit of work
            await dbContext.SaveChangesAsync(cancellationToken);
            // The preceding save picks up changes made after the last event pass before the
            // transaction on this context is committed.
            await dbContext.Database.CommitTransactionAsync(cancellationToken);
        }

        public void Dispose()
        {
            try
            {
                // Neither completed nor abandoned means Dispose throws after cleanup. Inside a
                // using block, that exception replaces any exception already propagating.
                if (IsCompleted || IsAbandoned)
                    return;
                cachedDbContextProvider.Dispose();
            }
            finally
            {
                activity?.Dispose();
            }

            throw new InvalidOperationException("A unit of work must be completed or abandoned before being disposed.");
        }
    }
}
