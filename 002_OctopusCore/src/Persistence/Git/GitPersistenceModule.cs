/*
 * An Autofac module that wires up Git-backed persistence: repository factories, caches, credential
 * converters, transactions, document stores with their decorators, compatibility and settings
 * validation, link providers, Git runbook services and GitHub repository access. Each service gets
 * a lifetime: root-scope helpers, per-lifetime-scope helpers, Autofac's plain per-scope mode, or a
 * new instance per dependency. Implementations of four interfaces are found by scanning this
 * module's own assembly rather than listed by hand. A static constructor runs first, and
 * activating the transaction factory also updates a resolution tracker.
 */
using System.Linq;
using Autofac;
using Autofac.Core.Registration;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Git;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.LinkProviders;
using Octopus.Core.Git.Metadata;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Repositories.GitHub;
using Octopus.Core.Git.Schema;
using Octopus.Core.Git.Settings;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Modules;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.ChangeTracking.Git;
using Octopus.Core.Persistence.Git.Compatibility;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Validation;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.GitHub.Caching;
using Octopus.Git.Repositories.References;

namespace Octopus.Core.Persistence.Git
{
    public class GitPersistenceModule : Module
    {
        static GitPersistenceModule()
        {
            // The instance is discarded, so constructing it is the only effect and any work it
            // does happens in its constructor. A static constructor runs at most once per
            // AppDomain, before the first instance of this module exists, so this happens before
            // Load can register anything.
            var loadStub = new GitHttpSmartSubTransportRegistration();
        }
        
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<RawGitRepositoryFactory>()
                .As<IRawGitRepositoryFactory>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<RawGitRepositoryCache>()
                .As<IRawGitRepositoryCache>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<GitCredentialValidationCache>()
                .As<IGitCredentialValidationCache>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<GitRepositoryFactory>()
                .As<IGitRepositoryFactory>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<GitRepositoryFactorySettingsProvider>()
                .AsSelf()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<GitSpaceLimit>()
                .As<IGitSpaceLimit>()
                .InstancePerDependency();
            builder.RegisterType<GitCacheSizeRecorder>()
                .As<IGitCacheSizeRecorder>()
                .InstancePerRootLifetimeScope();
            // Both the restricted and unrestricted converter interfaces resolve to the same
            // registration, so within one scope they share a single instance.
            builder.RegisterType<GitRepositoryCredentialConverter>()
                .As<IGitRepositoryCredentialConverter>()
                .As<IUnrestrictedGitRepositoryCredentialConverter>()
                .InstancePerLifetimeScopeOnly();

            // Only non-abstract types that are defined in ThisAssembly (the assembly of this
            // module's type) and implement IGitCredentialConverter are taken. Each match is
            // registered under the interface, so resolving IEnumerable<IGitCredentialConverter>
            // yields one of each; if none match, the array is empty and the enumerable resolves
            // empty.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IGitCredentialConverter>()).ToArray())
                .As<IGitCredentialConverter>()
                .InstancePerLifetimeScope();

            // Same scan for the unrestricted converter interface, so a type implementing both
            // interfaces is registered twice, once under each.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IUnrestrictedGitCredentialConverter>()).ToArray())
                .As<IUnrestrictedGitCredentialConverter>()
                .InstancePerLifetimeScope();

            // ExternallyOwned means the container will not dispose these per-dependency instances,
            // so disposal is left to whoever holds them.
            builder.RegisterType<GitReferenceRetriever>()
                .As<IGitReferenceRetriever>()
                .InstancePerDependency().ExternallyOwned();
            // Resolving IGitReferenceRetriever returns the caching decorator with a
            // GitReferenceRetriever passed in as the wrapped service.
            builder.RegisterDecorator<CachingGitReferenceRetrieverDecorator, IGitReferenceRetriever>();
            builder.RegisterType<RepositoryClone>()
                .As<IRepositoryClone>()
                .InstancePerDependency().ExternallyOwned();
            // Resolving IRepositoryClone likewise returns the error-handling decorator wrapping a
            // RepositoryClone.
            builder.RegisterDecorator<ErrorHandlingRepositoryCloneDecorator, IRepositoryClone>();
            builder.RegisterType<GitConnectionTester>()
                .As<IGitConnectionTester>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<RemoteGitRepository>()
                .As<IRemoteGitRepository>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterModule<GitSchemaMigrationModule>();
            builder.RegisterType<GitTransactionInitializer>()
                .As<IGitTransactionInitializer>()
                .InstancePerLifetimeScopeOnly();
            // A new GitDocumentTransaction is built on every resolve and is requested by its
            // concrete type, since it has no interface registration.
            builder
                .RegisterType<GitDocumentTransaction>()
                .AsSelf()
                .InstancePerDependency();

            builder.RegisterType<GitTransactionFactory>()
                .As<IGitTransactionFactory>()
                .OnActivated(args =>
                {
                    // OnActivated fires each time a new factory instance is created, after
                    // construction; it resolves the tracker from the activating context and marks
                    // it, so the tracker records that a transaction factory was built.
                    args.Context.Resolve<ResolutionTracker<IGitTransactionFactory>>().MarkAsResolved();
                })
                .InstancePerLifetimeScopeOnly();

            builder.RegisterType<GitRepositoryInitializer>()
                .As<IGitRepositoryInitializer>()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default applies and each resolve creates a new
            // provider.
            builder.RegisterType(typeof(NameAsIdProvider)).As<IDocumentIdProvider>();
            builder.RegisterModule<SlugProviderModule>();

            // With no As clause the open generic is registered as itself, so any closed
            // GitDocumentStore<,> is resolvable by its concrete type.
            builder.RegisterGeneric(typeof(GitDocumentStore<,>))
                .InstancePerDependency();

            // Done after the plain store so the concrete store and its wrappers are registered
            // together.
            RegisterDocumentStoreDecorators(builder);

            builder.RegisterGeneric(typeof(GitDocumentStoreFactory<,>)).As(typeof(IGitDocumentStoreFactory<,>)).InstancePerLifetimeScopeOnly();
            builder.RegisterGeneric(typeof(ReadOnlyGitDocumentQuery<,>)).As(typeof(IReadOnlyGitDocumentQuery<,>)).InstancePerLifetimeScopeOnly();
            builder.RegisterType<VersionControlCompatibilityChecker>().As<IVersionControlCompatibilityChecker>();
            
            // All three rules share one interface; resolving
            // IEnumerable<IProjectVersionControlCompatibilityRule> yields all of them, while a
            // single resolve returns the last one registered.
            builder.RegisterType<ProjectHasArcEnabledVersionControlCompatibilityRule>().As<IProjectVersionControlCompatibilityRule>();
            builder.RegisterType<SensitiveValuesInProcessVersionControlCompatibilityRule>().As<IProjectVersionControlCompatibilityRule>();
            builder.RegisterType<StepUsingActionTemplateInDeploymentProcessIsFoundRule>().As<IProjectVersionControlCompatibilityRule>();
            builder.RegisterType<GitPersistenceSettingsValidator>().As<IGitPersistenceSettingsValidator>();
            
            // Settings validation rules are discovered by the same assembly scan and built fresh
            // on each resolve.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IGitPersistenceSettingsValidationRule>()).ToArray())
                .As<IGitPersistenceSettingsValidationRule>()
                .InstancePerDependency();

            builder.RegisterType<GitProjectData>()
                .As<IGitProjectData>()
                .InstancePerDependency();

            // No lifetime is given, so every closed GitAccessChecker<> uses Autofac's default and
            // is created per dependency.
            builder.RegisterGeneric(typeof(GitAccessChecker<>)).As(typeof(IGitAccessChecker<>));
            builder.RegisterType<ProjectVariablesConverter>()
                .As<IProjectVariablesConverter>()
                .InstancePerLifetimeScope();

            // Every scanned provider-specific link provider is available as a collection,
            // separately from the single IGitLinkProvider registered next.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.Assembly == ThisAssembly && t.IsAssignableTo<IProviderSpecificGitLinkProvider>()).ToArray())
                .As<IProviderSpecificGitLinkProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GitLinkProvider>()
                .As<IGitLinkProvider>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GitTransactionMetadata>()
                .As<IGitTransactionMetadata>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<GitAuthorProvider>()
                .As<IGitAuthorProvider>()
                .InstancePerLifetimeScopeOnly();
            // The Git runbook services below share Autofac's plain per-lifetime-scope mode, one
            // instance per scope.
            builder.RegisterType<GitMigrationServerTaskService>()
                .As<IGitMigrationServerTaskService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<MigrateGitRunbookHistoryService>()
                .As<IMigrateGitRunbookHistoryService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<RunbookToConvertToGitService>()
                .As<IRunbookToConvertToGitService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<MigrateGitRunbooksTaskLogService>()
                .As<IMigrateGitRunbooksTaskLogService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<DraftRunbookWriter>()
                .As<IDraftRunbookWriter>()
                .InstancePerLifetimeScope();
            builder.RegisterType<RunGitRunbookService>()
                .As<IRunGitRunbookService>()
                .InstancePerLifetimeScope();
            builder.RegisterType<RawGitHubGitRepositoryFactory>()
                .As<IRawGitHubGitRepositoryFactory>()
                .InstancePerRootLifetimeScope();
            // The GitHub content cache has no interface, so consumers depend on the concrete type.
            builder.RegisterType<GitHubContentCache>()
                .AsSelf()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<GitHubTracedHttpClientFactory>()
                .As<IGitHubTracedHttpClientFactory>()
                .InstancePerRootLifetimeScope();
        }
        
        /// <summary>
        /// These decorators are registered AsSelf rather than with RegisterDecorator, so resolving
        /// a GitDocumentStore&lt;,&gt; returns the undecorated store, and each decorator must be
        /// requested by its own closed type. Each resolve builds a new instance.
        /// </summary>
        static void RegisterDocumentStoreDecorators(ContainerBuilder builder)
        {
            builder.RegisterGeneric(typeof(SlugDocumentStoreDecorator<,>))
                .AsSelf()
                .InstancePerDependency();
            
            builder.RegisterGeneric(typeof(GitChangeTrackingDocumentStoreDecorator<,>))
                .AsSelf()
                .InstancePerDependency();
            
            builder.RegisterGeneric(typeof(AuditingDocumentStoreDecorator<,>))
                .AsSelf()
                .InstancePerDependency();
        }
    }
}
