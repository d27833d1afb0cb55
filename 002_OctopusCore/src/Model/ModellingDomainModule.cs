/*
 * Autofac module that registers the model layer's services, mostly against interfaces. Each
 * registration sets a lifetime: one instance per root scope for shared stores and finders, or a
 * new instance per resolve for queriers, repositories and factories. The deletion usage finder is
 * configured on activation with relationships from the core assembly.
 */
using Autofac;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.LetsEncrypt;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Database.Indexes;
using Octopus.Core.Repositories;

namespace Octopus.Core.Model
{
    public class ModellingDomainModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // One instance per root scope. OnActivated runs when that instance is first created,
            // so relationship registration from the core assembly happens before any resolver
            // receives it.
            builder.RegisterType<DeletionDocumentUsageFinder>()
                .As<IDocumentUsageFinder>()
                .InstancePerRootLifetimeScope()
                .OnActivated(e =>
                {
                    e.Instance.RegisterRelationships(typeof(ICoreAssembly).Assembly);
                });

            builder.RegisterType<OctopusModelDeletionRules>()
                .As<IDeletionRules>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<OctopusClusterService>().As<IOctopusClusterService>().InstancePerRootLifetimeScope();

            builder.RegisterType<LifecycleService>().As<ILifecycleService>().InstancePerDependency();

            builder.RegisterType<AttachmentStore>().As<IAttachmentStore>().InstancePerRootLifetimeScope();
            // AsSelf lets consumers resolve the concrete MasterKeyEncryptedAttachmentStore as well
            // as the interface, with a new instance each time.
            builder.RegisterType<MasterKeyEncryptedAttachmentStore>().As<IEncryptedAttachmentStore>().AsSelf().InstancePerDependency();

            builder.RegisterType<UserGroupCollator>().As<IUserGroupCollator>().InstancePerDependency();

            builder.RegisterType<UserQuerier>().As<IUserQuerier>().InstancePerDependency();

            builder.RegisterType<CreateUserResourceFromUser>().As<ICreateUserResourceFromUser>().InstancePerDependency();

            builder.RegisterType<CreateUserRoleResourceFromUserRole>().As<ICreateUserRoleResourceFromUserRole>().InstancePerDependency();

            builder.RegisterType<OctopusTeamRepository>().As<IOctopusTeamRepository>().InstancePerDependency();

            // Fully qualified names pin these types to the LetsEncrypt feature namespace already
            // imported above.
            builder.RegisterType<Octopus.Core.Features.LetsEncrypt.LetsEncryptChallengeRepository>().As<Octopus.Core.Features.LetsEncrypt.ILetsEncryptChallengeRepository>().InstancePerRootLifetimeScope();

            builder.RegisterType<ServiceAccountOidcIdentitiesRepository>().As<IServiceAccountOidcIdentitiesRepository>().InstancePerDependency();

            // With no lifetime call, Autofac's default applies, giving a new RunbookService per
            // resolve.
            builder.RegisterType<RunbookService>().As<IRunbookService>();

            builder.RegisterType<IconLoader>().As<IIconLoader>().InstancePerRootLifetimeScope();
        }
    }
}
