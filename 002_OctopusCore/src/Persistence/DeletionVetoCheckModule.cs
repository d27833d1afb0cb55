/*
 * Registers with Autofac the services that decide whether a document may be deleted. One generic
 * veto check serves every document type. For seven closed types, a decorator registered here wraps
 * that check when it is resolved, so a caller asking for the check on one of those types gets the
 * decorated instance instead.
 */
using Autofac;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Modules;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;

namespace Octopus.Core.Persistence;

public class DeletionVetoCheckModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<DeleteRelatedDocumentsCommand>().As<IDeleteRelatedDocumentsCommand>().InstancePerLifetimeScopeOnly();

        // A new veto check is built for each resolution; the decorators below apply only to the
        // closed types with string ids that they name.
        builder.RegisterGeneric(typeof(DocumentDeletionVetoCheck<,>)).As(typeof(IDocumentDeletionVetoCheck<,>)).InstancePerDependency();
        builder.RegisterDecorator<ChannelDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Channel, string>>();
        builder.RegisterDecorator<FeedDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.Feeds.Feed, string>>();
        builder.RegisterDecorator<ScopedUserRoleDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.Users.ScopedUserRole, string>>();
        builder.RegisterDecorator<TagSetDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.TagSets.TagSet, string>>();
        builder.RegisterDecorator<TeamDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.Users.Team, string>>();
        builder.RegisterDecorator<UserRoleDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.Users.UserRole, string>>();
        builder.RegisterDecorator<WorkPoolDeletionVetoCheckDecorator, IDocumentDeletionVetoCheck<Octopus.Core.Model.WorkerPools.WorkerPool, string>>();
    }
}
