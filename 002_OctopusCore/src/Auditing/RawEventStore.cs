/*
 * Records audit events. Each overload gets an event id, builds the event and stamps it with the
 * time, the current user, the user agent and the client IP. When a document is attached, it also
 * captures the related ids, release, deployment, a JSON diff against the stored original, and the
 * space. The event is then written through the caller's query executor and, only after that write,
 * passed to the audit streamer. The overloads with one type parameter find the key type by
 * reflection and forward to the two-parameter forms.
 */
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Shared.Internals.DiffMatchPatch;
using Octopus.TinyTypes;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Auditing;

public class RawEventStore : IRawEventStore
{
    readonly IIdAllocator idAllocator;
    readonly IClock clock;
    readonly ILogger logger;
    readonly IOctopusPrincipalProvider octopusPrincipalProvider;
    readonly IAutomationContext automationContext;
    readonly IDocumentDiffGenerator diffGenerator;
    /// <summary>
    /// Receives each event only after its insert has returned, so an event whose insert threw is
    /// never streamed.
    /// </summary>
    readonly IAuditStreamer auditStreamer;

    public RawEventStore(IIdAllocator idAllocator,
        IClock clock,
        IAuditStreamer auditStreamer,
        IOctopusPrincipalProvider octopusPrincipalProvider,
        IAutomationContext automationContext,
        IDocumentDiffGenerator diffGenerator,
        ILogger logger)
    {
        this.idAllocator = idAllocator;
        this.clock = clock;
        this.octopusPrincipalProvider = octopusPrincipalProvider;
        this.automationContext = automationContext;
        this.diffGenerator = diffGenerator;
        this.auditStreamer = auditStreamer;
        this.logger = logger;
    }

    // Existing unit tests rely on this behavior. Since we want events to be independent of the machine, use a constant when building tests.
    [Obsolete("For testing only")]
    public RawEventStore WithConsistentHash(string seed = "consistent")
    {
        // Salts the shared diff generator with the UTF-8 bytes of the seed, so every later diff
        // from this store uses that salt. It returns the store so the call can be chained.
        diffGenerator.SetSalt(Encoding.UTF8.GetBytes(seed));
        return this;
    }

    /// <summary>
    /// Elevation is chosen inside the insert callback, so it is evaluated when the event is
    /// written, after every capture step, and it is scoped by the event itself rather than by any
    /// document.
    /// </summary>
    public void Store(IWriteQueryExecutor session, Event @event) =>
        Store(@event, e => ElevateQueryExecutorForModel<IWriteQueryExecutor, string>(session, e).Insert(e));

    // The write itself comes from the caller: an elevated query executor, or a raw transaction,
    // which sees every row already and is used as given.
    void Store(Event @event, Action<Event> insert)
    {
        // These steps stamp the event before the insert, so the stored row and the streamed event
        // carry the same values. CaptureEventIdentity throws when there is no user id, and then
        // nothing is written or streamed.
        CaptureEventOccurredAt(@event);
        CaptureEventIdentity(@event);
        CaptureEventAutomationContext(@event);

        insert(@event);

        this.auditStreamer.EventRaised(@event);
    }

    public Task StoreAsync(IWriteQueryExecutor session, Event @event, CancellationToken cancellationToken) =>
        StoreAsync(@event, e => ElevateQueryExecutorForModel<IWriteQueryExecutor, string>(session, e).InsertAsync(e, cancellationToken));

    /// <summary>
    /// Async twin of the private Store above, with the same order of steps. The streamer is told
    /// only after the awaited insert completes.
    /// </summary>
    async Task StoreAsync(Event @event, Func<Event, Task> insertAsync)
    {
        CaptureEventOccurredAt(@event);
        CaptureEventIdentity(@event);
        CaptureEventAutomationContext(@event);

        await insertAsync(@event);

        this.auditStreamer.EventRaised(@event);
    }

    /// <summary>
    /// The original document is read through an executor elevated for the model, while the event is
    /// inserted through one elevated for the event.
    /// </summary>
    public void Store<TDocument, TKey>(IWriteQueryExecutor session, Event @event, TDocument model)
        where TDocument : class, IId<TKey> =>
        Store<TDocument, TKey>(@event, model,
            m => ElevateQueryExecutorForModel<IWriteQueryExecutor, TKey>(session, m).GetUnmodifiedOriginalDocument<TDocument, TKey>(m),
            e => ElevateQueryExecutorForModel<IWriteQueryExecutor, string>(session, e).Insert(e));

    /// <summary>
    /// Order matters here. Related ids must be captured before DenormalizeReleaseAndDeployment
    /// reads their Releases and Deployments groups. CaptureSpace runs before the insert, so an
    /// elevated insert callback sees any space copied onto the event. The insert runs only after
    /// the event is complete.
    /// </summary>
    void Store<TDocument, TKey>(Event @event, TDocument model, Func<TDocument, TDocument?> loadOriginal, Action<Event> insert)
        where TDocument : class, IId<TKey>
    {
        // Only documents implementing IDocument<TKey> get LastModifiedBy and LastModifiedOn
        // stamped. This changes the caller's model object in place, before CaptureDiff serializes
        // it.
        if (model is IDocument<TKey> octopusModel)
        {
            octopusModel.GetMetadata().LastModifiedBy = this.octopusPrincipalProvider.Username;
            octopusModel.GetMetadata().LastModifiedOn = this.clock.GetUtcTime();
        }

        CaptureEventOccurredAt(@event);
        CaptureEventIdentity(@event);
        CaptureEventAutomationContext(@event);

        CaptureRelatedDocuments(@event, model);

        DenormalizeReleaseAndDeployment(@event);

        CaptureDiff<TDocument, TKey>(@event, model, loadOriginal);

        CaptureSpace(@event, model);

        insert(@event);

        this.auditStreamer.EventRaised(@event);
    }

    public Task StoreAsync<TDocument, TKey>(IWriteQueryExecutor session,
        Event @event,
        TDocument model,
        CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> =>
        StoreAsync<TDocument, TKey>(@event, model,
            m => ElevateQueryExecutorForModel<IWriteQueryExecutor, TKey>(session, m).GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(m, cancellationToken)!,
            e => ElevateQueryExecutorForModel<IWriteQueryExecutor, string>(session, e).InsertAsync(e, cancellationToken));

    /// <summary>
    /// Async twin of the document Store above. The diff is awaited before CaptureSpace and the
    /// insert, so the original is loaded before the event row is written.
    /// </summary>
    async Task StoreAsync<TDocument, TKey>(Event @event,
        TDocument model,
        Func<TDocument, Task<TDocument?>> loadOriginalAsync,
        Func<Event, Task> insertAsync)
        where TDocument : class, IId<TKey>
    {
        if (model is IDocument<TKey> octopusModel)
        {
            octopusModel.GetMetadata().LastModifiedBy = this.octopusPrincipalProvider.Username;
            octopusModel.GetMetadata().LastModifiedOn = this.clock.GetUtcTime();
        }

        CaptureEventOccurredAt(@event);
        CaptureEventIdentity(@event);
        CaptureEventAutomationContext(@event);

        CaptureRelatedDocuments(@event, model);

        DenormalizeReleaseAndDeployment(@event);

        await CaptureDiffAsync<TDocument, TKey>(@event, model, loadOriginalAsync);

        CaptureSpace(@event, model);

        await insertAsync(@event);

        this.auditStreamer.EventRaised(@event);
    }

    /// <summary>
    /// The id is allocated before Build, so the event has its id before any capture step runs. The
    /// same instance that was stamped and stored is returned.
    /// </summary>
    public Event Store(IWriteQueryExecutor session, EventBuilder eventBuilder)
    {
        var eventId = this.idAllocator.AllocateId<Event, string>();
        var @event = eventBuilder.Build(eventId);
        Store(session, @event);
        return @event;
    }

    public async Task<Event> StoreAsync(IWriteQueryExecutor session,
        EventBuilder eventBuilder,
        CancellationToken cancellationToken)
    {
        var eventId = await this.idAllocator.AllocateIdAsync<Event, string>(cancellationToken);
        var @event = eventBuilder.Build(eventId);
        await StoreAsync(session, @event, cancellationToken);
        return @event;
    }

    public Event Store<TDocument, TKey>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder)
        where TDocument : class, IId<TKey>
    {
        var eventId = this.idAllocator.AllocateId<Event, string>();
        var @event = eventBuilder.Build(eventId);
        // eventBuilder.Model is the document that the metadata stamping, related ids, diff and
        // space are taken from.
        Store<TDocument, TKey>(session, @event, eventBuilder.Model);
        return @event;
    }

    public async Task<Event> StoreAsync<TDocument, TKey>(IWriteQueryExecutor session,
        EventBuilder<TDocument> eventBuilder,
        CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        var eventId = await this.idAllocator.AllocateIdAsync<Event, string>(cancellationToken);
        var @event = eventBuilder.Build(eventId);
        await StoreAsync<TDocument, TKey>(session, @event, eventBuilder.Model, cancellationToken);
        return @event;
    }

    public Event Store(IRawWriteQueryExecutor session, EventBuilder eventBuilder)
    {
        var @event = eventBuilder.Build(this.idAllocator.AllocateId<Event, string>());
        Store(@event, session.Insert);
        return @event;
    }

    public async Task<Event> StoreAsync(IRawWriteQueryExecutor session, EventBuilder eventBuilder, CancellationToken cancellationToken)
    {
        var @event = eventBuilder.Build(await this.idAllocator.AllocateIdAsync<Event, string>(cancellationToken));
        await StoreAsync(@event, e => session.InsertAsync(e, cancellationToken));
        return @event;
    }

    public Event Store<TDocument, TKey>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder)
        where TDocument : class, IId<TKey>
    {
        var @event = eventBuilder.Build(this.idAllocator.AllocateId<Event, string>());
        // Both the original-document lookup and the insert go straight to the raw session as
        // method groups, with no elevation on either call.
        Store<TDocument, TKey>(@event, eventBuilder.Model, session.GetUnmodifiedOriginalDocument<TDocument, TKey>, session.Insert);
        return @event;
    }

    public async Task<Event> StoreAsync<TDocument, TKey>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken)
        where TDocument : class, IId<TKey>
    {
        var @event = eventBuilder.Build(await this.idAllocator.AllocateIdAsync<Event, string>(cancellationToken));
        await StoreAsync<TDocument, TKey>(@event, eventBuilder.Model,
            m => session.GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(m, cancellationToken),
            e => session.InsertAsync(e, cancellationToken));
        return @event;
    }

    // Callers that build with ForModel(model) name no key type; it is read from the model's IId<TKey>.
    public Event Store<TDocument>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class =>
        (Event)CallWithKey<TDocument>(nameof(Store), typeof(IWriteQueryExecutor), session, eventBuilder);

    public Task<Event> StoreAsync<TDocument>(IWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class =>
        (Task<Event>)CallWithKey<TDocument>(nameof(StoreAsync), typeof(IWriteQueryExecutor), session, eventBuilder, cancellationToken);

    public Event Store<TDocument>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder) where TDocument : class =>
        (Event)CallWithKey<TDocument>(nameof(Store), typeof(IRawWriteQueryExecutor), session, eventBuilder);

    public Task<Event> StoreAsync<TDocument>(IRawWriteQueryExecutor session, EventBuilder<TDocument> eventBuilder, CancellationToken cancellationToken) where TDocument : class =>
        (Task<Event>)CallWithKey<TDocument>(nameof(StoreAsync), typeof(IRawWriteQueryExecutor), session, eventBuilder, cancellationToken);

    /// <summary>
    /// Takes the key type from the generic argument of the first IId&lt;&gt; interface that
    /// TDocument implements. It then picks, by reflection, the single public method with the given
    /// name, two type parameters, sessionType as first parameter and a generic second parameter.
    /// That is the EventBuilder&lt;TDocument&gt; overload, since the Event-taking ones have Event
    /// second. For a model implementing IId&lt;string&gt;, Store runs as Store&lt;TDocument,
    /// string&gt;. First throws when no IId&lt;&gt; interface exists, and Single throws unless
    /// exactly one method matches.
    /// </summary>
    object CallWithKey<TDocument>(string methodName, Type sessionType, params object[] arguments)
    {
        var keyType = typeof(TDocument).GetInterfaces()
            .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IId<>))
            .GetGenericArguments()[0];
        var method = typeof(RawEventStore).GetMethods().Single(m => m.Name == methodName
                                                                   && m.GetGenericArguments().Length == 2
                                                                   && m.GetParameters()[0].ParameterType == sessionType
                                                                   && m.GetParameters()[1].ParameterType.IsGenericType);
        // DoNotWrapExceptions lets an exception from the invoked method surface as itself rather
        // than inside a TargetInvocationException. For async methods the Task is returned
        // unawaited and cast by the caller.
        return method.MakeGenericMethod(typeof(TDocument), keyType)
            .Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null)!;
    }

    /// <summary>
    /// Only models implementing IMayHaveSpace move the event. Their SpaceId is passed to
    /// ChangeSpaceId even when it is null.
    /// </summary>
    void CaptureSpace<TDocument>(Event @event, TDocument model)
        where TDocument : class
    {
        if (model is IMayHaveSpace sp)
        {
            @event.ChangeSpaceId(sp.SpaceId);
        }
    }

    /// <summary>
    /// Lets a caller fill ChangeDetails on an event without storing it. The original is read
    /// through an executor elevated for the model.
    /// </summary>
    public void CaptureDiff<TDocument, TKey>(IWriteQueryExecutor session, Event @event, TDocument? model)
        where TDocument : class, IId<TKey> =>
        CaptureDiff<TDocument, TKey>(@event, model,
            m => ElevateQueryExecutorForModel<IWriteQueryExecutor, TKey>(session, m).GetUnmodifiedOriginalDocument<TDocument, TKey>(m));

    /// <summary>
    /// Leaves the event unchanged in four cases: it already has Differences, the model is null, the
    /// category is not a document modification, or the model's type or a base type carries
    /// DetailsNotAudited. For a delete, the modified side is an empty object, and the original is
    /// the stored document, or the model itself when nothing is stored. For other changes, the
    /// modified side is the model, and the original is the stored document or an empty object when
    /// none exists. So a new document differs from empty in every property.
    /// </summary>
    void CaptureDiff<TDocument, TKey>(Event @event, TDocument? model, Func<TDocument, TDocument?> loadOriginal)
        where TDocument : class, IId<TKey>
    {
        if (@event.ChangeDetails.Differences != null)
        {
            // We have a pre-computed diff, no need to calculate
            return;
        }

        if (model == null)
        {
            return;
        }

        if (!@event.Category.IsDocumentModificationEvent())
        {
            return;
        }

        if (model.GetType().GetCustomAttributes(typeof(DetailsNotAuditedAttribute), true).Length > 0)
        {
            return;
        }

        var modifiedJson = @event.Category.IsDelete()
            ? new JObject()
            : this.diffGenerator.SerializeDocument(model);

        var originalDocument = loadOriginal(model);

        var originalJson = originalDocument != null
            ? this.diffGenerator.SerializeDocument(originalDocument)
            : @event.Category.IsDelete()
                ? this.diffGenerator.SerializeDocument(model)
                : new JObject();

        @event.ChangeDetails = this.diffGenerator.GenerateDiff(originalJson, modifiedJson);
    }

    public Task CaptureDiffAsync<TDocument, TKey>(IWriteQueryExecutor session,
        Event @event,
        TDocument? model,
        CancellationToken cancellationToken)
        where TDocument : class, IId<TKey> =>
        CaptureDiffAsync<TDocument, TKey>(@event, model,
            m => ElevateQueryExecutorForModel<IWriteQueryExecutor, TKey>(session, m).GetUnmodifiedOriginalDocumentAsync<TDocument, TKey>(m, cancellationToken)!);

    /// <summary>
    /// Same checks and the same choice of JSON sides as CaptureDiff, with the original loaded
    /// asynchronously.
    /// </summary>
    async Task CaptureDiffAsync<TDocument, TKey>(Event @event,
        TDocument? model,
        Func<TDocument, Task<TDocument?>> loadOriginalAsync)
        where TDocument : class, IId<TKey>
    {
        if (@event.ChangeDetails.Differences != null)
        {
            // We have a pre-computed diff, no need to calculate
            return;
        }

        if (model == null)
        {
            return;
        }

        if (!@event.Category.IsDocumentModificationEvent())
        {
            return;
        }

        if (model.GetType().GetCustomAttributes(typeof(DetailsNotAuditedAttribute), true).Length > 0)
        {
            return;
        }

        var modifiedJson = @event.Category.IsDelete()
            ? new JObject()
            : this.diffGenerator.SerializeDocument(model);

        var originalDocument = await loadOriginalAsync(model);

        var originalJson = originalDocument != null
            ? this.diffGenerator.SerializeDocument(originalDocument)
            : @event.Category.IsDelete()
                ? this.diffGenerator.SerializeDocument(model)
                : new JObject();

        @event.ChangeDetails = this.diffGenerator.GenerateDiff(originalJson, modifiedJson);
    }

    /// <summary>
    /// IDENT_CURRENT returns the last identity value generated for the Event table as a numeric
    /// value. It is read as a decimal and narrowed to long, so 12345 becomes 12345L.
    /// </summary>
    public long GetCurrentAutoId(OctopusDbContext dbContext)
    {
        var pkString = dbContext.Database.ExecuteScalar<decimal>("SELECT IDENT_CURRENT ('Event')");

        return (long)pkString;
    }

    /// <summary>
    /// Only LastProcessedEvent is handled, and any other pointer value throws
    /// ArgumentOutOfRangeException. The query runs on the session's own DbContext.
    /// </summary>
    public async Task<EventProcessingPointerCheckPoint> GetPointerCheckPoint(EventProcessingPointerCheckPoints pointer, IWriteQueryExecutor session)
    {
        // The last processed event is the newest one stored when the pointer is read.
        var upToEventAutoId = pointer switch
        {
            EventProcessingPointerCheckPoints.LastProcessedEvent => (long)await session.DbContext.Database.ExecuteScalarAsync<decimal>("SELECT IDENT_CURRENT ('Event')", CancellationToken.None),
            _ => throw new ArgumentOutOfRangeException(nameof(pointer), pointer, null)
        };

        return new EventProcessingPointerCheckPoint(pointer, upToEventAutoId);
    }

    /// <summary>
    /// Converts each collection property that is set into a list of string ids. Plain strings are
    /// used as they are, string tiny types give their Value, and typed ids give their legacy string
    /// form. Any other collection type throws NotImplementedException. Strings failing
    /// DocumentIdParser.IsValidDocumentId are dropped, so each non-null property yields one list,
    /// which may be empty.
    /// </summary>
    static IEnumerable<List<string>> GetPropertyValuesOfCollections<T>(
        IEnumerable<PropertyInfo> auditRelatedCollectionProperties,
        T model)
        where T : class =>
        auditRelatedCollectionProperties
            .Select(property => property.GetValue(model))
            .WhereNotNull()
            .Select((object arbitrarilyTypedIdsCollection) =>
            {
                return arbitrarilyTypedIdsCollection switch
                {
                    IEnumerable<string> legacyStringIds => legacyStringIds,
                    IEnumerable<TinyType<string>> stringIdTinyTypes => stringIdTinyTypes.Select(tinyType => tinyType.Value),
                    IEnumerable<IPersistenceTypedId> persistenceTypedIds => persistenceTypedIds.Select(persistenceTypedId => persistenceTypedId.ToLegacyStringId()),
                    _ => throw new NotImplementedException($"Collection of type {arbitrarilyTypedIdsCollection.GetType()} is not currently supported for auditing")
                };
            })
            .Select(enumerable => enumerable.Where(DocumentIdParser.IsValidDocumentId).ToList());

    /// <summary>
    /// Searches the public and non-public instance properties of the model's runtime type, not of
    /// T, for AuditRelatedCollectionAttribute.
    /// </summary>
    static IEnumerable<PropertyInfo> GetAuditRelatedCollectionPropertyDescriptors<T>(T model) where T : class
    {
        var source = model.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return source.Where(propertyInfo => propertyInfo.CustomAttributes.Any((a => a.AttributeType == typeof(AuditRelatedCollectionAttribute))));
    }

    /// <summary>
    /// Single-value counterpart of the collection conversion. It accepts the same three id shapes
    /// and throws NotImplementedException for anything else.
    /// </summary>
    static string ConvertToRelatedDocumentIdString(object value)
    {
        return value switch
        {
            string stringId => stringId,
            TinyType<string> stringIdTinyType => stringIdTinyType.Value,
            IPersistenceTypedId persistenceTypedId => persistenceTypedId.ToLegacyStringId(),
            _ => throw new NotImplementedException($"ID of type {value.GetType()} is not currently supported for auditing")
        };
    }

    /// <summary>
    /// Returns executors that are not IOctopusQueryExecutor unchanged. Otherwise it switches to a
    /// system runner. A model implementing IMayHaveSpace with a non-null SpaceId gets ForSpace of
    /// that id, and any other model gets ForSystemContext. The cast back to TQueryExecutor throws
    /// InvalidCastException if the returned executor does not implement that type.
    /// </summary>
    public static TQueryExecutor ElevateQueryExecutorForModel<TQueryExecutor, TKey>(
        TQueryExecutor session,
        IId<TKey> model) where TQueryExecutor : IReadQueryExecutor
    {
        if (session is not IOctopusQueryExecutor octopusQueryExecutor)
        {
            return session;
        }

        if (model is not IMayHaveSpace sp || sp.SpaceId == null)
        {
            return (TQueryExecutor)octopusQueryExecutor
                .AsSystemRunner()
                .ForSystemContext();
        }

        return (TQueryExecutor)octopusQueryExecutor
            .AsSystemRunner()
            .ForSpace(sp.SpaceId);
    }

    /// <summary>
    /// Single ids marked AuditRelated come from TypeDescriptor, which lists public properties, and
    /// are added one at a time with Add. Collections marked AuditRelatedCollection come from
    /// reflection that includes non-public properties, and their ids are merged with
    /// AddRangeUnique. DenormalizeSpecialRelatedDocumentReferences runs even when the model is
    /// null.
    /// </summary>
    internal static void CaptureRelatedDocuments<TDocument>(Event @event, TDocument? model)
        where TDocument : class
    {
        if (model != null)
        {
            foreach (var documentIdString in TypeDescriptor
                         .GetProperties(model)
                         .OfType<PropertyDescriptor>()
                         .Where(property => property.Attributes.OfType<Attribute>().Any(a => a is AuditRelatedAttribute))
                         .Select(property => property.GetValue(model))
                         .WhereNotNull()
                         .Select(ConvertToRelatedDocumentIdString)
                         .Where(DocumentIdParser.IsValidDocumentId))
            {
                @event.RelatedDocumentIds.Add(documentIdString);
            }

            var model1 = model;
            var valuesOfCollections = GetPropertyValuesOfCollections(
                GetAuditRelatedCollectionPropertyDescriptors(model1),
                model1);

            foreach (var idList in valuesOfCollections)
            {
                @event.RelatedDocumentIds.AddRangeUnique(idList);
            }
        }

        @event.DenormalizeSpecialRelatedDocumentReferences();
    }

    /// <summary>
    /// Throws before touching the event when the principal has no user id. Otherwise it fills
    /// IpAddress from the current request only when it is unset, and always overwrites UserId and
    /// Username from the principal.
    /// </summary>
    internal void CaptureEventIdentity(Event @event)
    {
        if (octopusPrincipalProvider.UserId == null)
        {
            throw new InvalidOperationException("Unable to determine the current user's id");
        }

        @event.IpAddress ??= this.automationContext.GetClientIpAddress()?.ToString();

        @event.UserId = octopusPrincipalProvider.UserId;
        @event.Username = octopusPrincipalProvider.Username;
        // Only override the IdentityEstablishedWith value if a valid value has not already been set.
        var currentIdentityEstablishedWithValueIsValid = !string.IsNullOrWhiteSpace(@event.IdentityEstablishedWith) && @event.IdentityEstablishedWith != Event.DefaultIdentityEstablishedWith;
        // For example, a blank value or Event.DefaultIdentityEstablishedWith is replaced by the
        // principal's value, while any other value already on the event is kept.
        @event.IdentityEstablishedWith = currentIdentityEstablishedWithValueIsValid ? @event.IdentityEstablishedWith : octopusPrincipalProvider.IdentityEstablishedWith;
    }

    internal void CaptureEventAutomationContext(Event @event)
    {
        // Always use these values as they are not user provided and come from requests the server receives.
        @event.UserAgent = automationContext.RawUserAgent;

        // The remote IP may already have been set by the caller to track the original source IP,
        // so only fall back to the client IP of the current request when none was provided.
        @event.IpAddress ??= this.automationContext.GetClientIpAddress()?.ToString();
        
        // IPAddress.TryParse accepts IPv4 and IPv6 text. A value such as "unknown" fails, is
        // logged and is cleared, so the event is stored with no address.
        if (@event.IpAddress != null )
        {
            // Remove any value that is not a valid IP address to prevent pollution of event data.
            if (!IPAddress.TryParse(@event.IpAddress, out _))
            {
                logger.Warning("Provided value {IPAddress} is not a valid IP Address so will not be included in this event.", @event.IpAddress);
                @event.IpAddress = null;
            }
        }
    }

    /// <summary>
    /// Always overwrites Occurred with the clock's UTC time, so a time set earlier on the event
    /// does not survive storing.
    /// </summary>
    internal void CaptureEventOccurredAt(Event @event)
    {
        @event.Occurred = clock.GetUtcTime();
    }

    /// <summary>
    /// Reads the Releases and Deployments groups of RelatedDocumentIds, so it must run after
    /// CaptureRelatedDocuments has filled them. It is called only on the paths that take a
    /// document.
    /// </summary>
    internal void DenormalizeReleaseAndDeployment(Event @event)
    {
        @event.ReleaseId = @event.RelatedDocumentIds.GetSingleGroupEntry("Releases");
        @event.DeploymentId = @event.RelatedDocumentIds.GetSingleGroupEntry("Deployments");
    }
}
