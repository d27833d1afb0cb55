/*
 * Autofac module registering the release creation services, each with one instance per lifetime
 * scope.
 */
using Autofac;
using Octopus.Core.BuildInformation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;

namespace Octopus.Core.Features.Packages.ReleaseCreation
{
    public class ReleaseCreationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Build Information
            builder.RegisterType<GitCommitLinkMapper>().As<ICommitLinkMapper>().InstancePerLifetimeScope();
            // A second ICommitLinkMapper registration. Resolving IEnumerable<ICommitLinkMapper>
            // yields both mappers, while resolving a single ICommitLinkMapper returns this
            // last-registered one.
            builder.RegisterType<TeamFoundationVersionControlCommitLinkMapper>().As<ICommitLinkMapper>().InstancePerLifetimeScope();

            builder.RegisterType<ReleaseCreationFactory>().As<IReleaseCreationFactory>().InstancePerLifetimeScope();
            builder.RegisterType<ReleaseBuildInformationCalculator>().As<IReleaseBuildInformationCalculator>().InstancePerLifetimeScope();
            builder.RegisterType<ReleaseNotesEvaluator>().As<IReleaseNotesEvaluator>().InstancePerLifetimeScope();
            builder.RegisterType<ReleaseAndRunbookSnapshotCreationVariableLoader>().As<IReleaseAndRunbookSnapshotCreationVariableLoader>().InstancePerLifetimeScope();
            // Registered only as its concrete type, so it must be requested as
            // ReleasePackageReferenceResolver, not through an interface.
            builder.RegisterType<ReleasePackageReferenceResolver>()
                .AsSelf()
                .InstancePerLifetimeScope();
        }
    }
}
