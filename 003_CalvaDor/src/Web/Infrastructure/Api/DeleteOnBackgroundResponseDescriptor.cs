/*
 * Deletes one stored document of type TModel by its id and answers with a task resource. It
 * rejects a blank id or a read-only document, then rejects the request if any deletion rule vetoes
 * the document's references. Otherwise it runs the persistence-rule hooks around a DeleteCommand,
 * stores an audit event, commits the transaction and runs the after-commit hook. Each hook may
 * return a response, which ends the request at that point.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Resources;
using CalvaDor.Web.Api.Actions;
using Octopus.Shared.Util;
using IDocument = Octopus.Data.Model.IDocument;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class DeleteOnBackgroundResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IDeleteOnBackground, IHaveRules<IPersistenceRule>, IHaveRules<ICustomAuditRule>
        where TModel : class, IDocument
        where TResource : IResource
    {
        /// <summary>
        /// Registers TModel as the model type and the nested Responder as the handler, then adds
        /// TResource to the resource types.
        /// </summary>
        public DeleteOnBackgroundResponseDescriptor() : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public class Responder : Responder<DeleteOnBackgroundResponseDescriptor<TModel, TResource>>
        {
            protected override Permission ActionLevelPermission => Permission.None;
            private readonly IOctopusRelationalTransaction transaction;
            private readonly IDocumentUsageFinder usageFinder;
            private readonly IAttachmentStore attachments;
            private readonly IServerLogStorage logStorage;
            private readonly IDeletionRules deletionRules;
            private readonly IEventStore eventStore;

            public Responder(
                IOctopusRelationalTransaction transaction,
                IDocumentUsageFinder usageFinder,
                IAttachmentStore attachments,
                IServerLogStorage logStorage,
                IDeletionRules deletionRules,
                IEventStore eventStore)
            {
                this.transaction = transaction;
                this.usageFinder = usageFinder;
                this.attachments = attachments;
                this.logStorage = logStorage;
                this.deletionRules = deletionRules;
                this.eventStore = eventStore;
            }

            static readonly ParameterProperty<string> idParameter = RegisterParameter("id", "ID of the resource", true);

            protected override Response Execute()
            {
                var id = idParameter.GetValue(this);

                // A missing, empty or whitespace-only id is rejected before anything is loaded.
                if (string.IsNullOrWhiteSpace(id))
                    return ErrorResponse.BadRequest("No ID was provided.");

                var connection = transaction.LoadRequired<TModel>(id);

                if (connection is ICouldBeReadOnly readOnly && readOnly.IsReadOnly)
                {
                    return ErrorResponse.BadRequest("This resource is read-only and cannot be deleted");
                }

                var vetoes = CheckForVetoRules(connection);

                if (vetoes.Count > 0)
                {
                    // Each vetoing rule's formatter gives one message, built from a VetoContext
                    // holding the transaction, the document id and only the references that met
                    // that rule's veto condition.
                    return ErrorResponse.BadRequest(
                        vetoes.Select(r => r.Key.Formatter(new VetoContext(transaction, connection.Id, r.Value))).ToArray());
                }

                // A response from the BeforeMap or AfterMapBeforeStore hook returns before the
                // delete and before transaction.Commit is reached.
                var response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.BeforeMap(connection, null, ctx));
                if (response != null) return response;

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterMapBeforeStore(connection, null, ctx));
                if (response != null) return response;

                var command = new DeleteCommand(usageFinder, attachments, logStorage, deletionRules, eventStore);
                command.Delete(transaction, connection);


                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterStore(connection, null, ctx));
                if (response != null) return response;

                // The space id is null when the model does not implement IHaveSpace.
                var space = (connection as IHaveSpace)?.SpaceId;

                // The event comes from the first custom audit rule. If that yields null, a default
                // event is built, such as "<type display name> <name> was deleted", with the name
                // linked to the id.
                eventStore.Store(transaction.AsSystemRunner(),
                    ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule =>
                            rule.FormatAuditEvent(connection, EventCategory.Deleted))
                        ?? Event.Build(EventCategory.Deleted, space)
                            .Append(connection.GetType().DisplayName())
                            .Append(" ")
                            .AppendReference(connection.Name, connection.Id)
                            .Append(" was deleted"), connection);


                // The commit comes after the delete and after the event is stored through this
                // transaction.
                transaction.Commit();

                // A response from this hook is returned after the commit, so the deletion has
                // already been committed.
                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterCommit(connection, null, ctx));
                if (response != null) return response;


                // The body maps a new ServerTask for the document's space, not the deleted
                // document.
                var responseTask = ResourceMapper.ConvertTo<TaskResource>(new ServerTask(space), ResourceMapperMode.Full);
                return Response.AsOctopusJson(responseTask, HttpStatusCode.OK).WithStatusCode(HttpStatusCode.OK);
            }

            /// <summary>
            /// Groups references by their parsed relationship and looks up one rule per group. It
            /// keeps groups whose rule action is Veto where at least one reference meets the veto
            /// condition, and maps that rule to just those references. For example, three
            /// references sharing a vetoing relationship, two of which meet the condition, give one
            /// entry with two references.
            /// </summary>
            Dictionary<DeletionRule, List<ReferencingDocument>> CheckForVetoRules(TModel model)
            {
                return
                    usageFinder.FindReferences(transaction.AsUserWithAllPermissions(), model)
                        .GroupBy(r => r.Relationship.Parse<RelationshipIdentifier>())
                        .Select(g => new {g, rule = deletionRules.GetRule(g.Key)})
                        .Where(a => a.rule.DeletionAction == DeletionAction.Veto &&
                                    a.g.Any(r => a.rule.CheckVetoCondition(model, r)))
                        .Select(a => new {a.rule, References = a.g.Where(r => a.rule.CheckVetoCondition(model, r)).ToList()})
                        .ToDictionary(r => r.rule, r => r.References);
            }
        }
    }
}
