using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Configuration.Server.MessageContracts;
using Octopus.Core.Features.EventRetention;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Telemetry;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Modules;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Spaces;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.Observability;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;
using Octopus.Core.Permissions.ModelRestrictionMap;
using Octopus.Data.Model;
using Octopus.Shared.Util;
using Serilog;
using RestrictionExpression = Octopus.Core.Security.Restrictions.RestrictionExpression;

namespace CalvaDor.Permissions.ModelRestrictionMap
{
    public class RestrictionsModule : Autofac.Module
    {
        private readonly ILogger logger = Log.Logger.ForContext<RestrictionsModule>();
        /// <summary>
        /// The array from GetTypes is read once, when the module is constructed, but the Where
        /// filter is deferred. It therefore runs again every time
        /// GetCustomDocumentRestrictionDefinitionTypes enumerates it.
        /// </summary>
        private readonly IEnumerable<Type> concreteRestrictionDefinitions =
            typeof(IRestrictionDefinition).Assembly.GetTypes().Where(t => !t.IsAbstract && t.IsAssignableTo<IRestrictionDefinition>());

         // IMPORTANT: when adding a new assembly to which we should look for aggregate root types it will need to be added here too.
        private readonly IEnumerable<Assembly> assembliesThatProvideDocumentTypes = new[]
        {
            // Core model types
            typeof(Project).Assembly,
            // Server extensibility model types
            typeof(CalvaDor.Extensibility.Extensions.IOctopusExtension).Assembly
        };

        /// <summary>
        /// For a class to be restrictable it must meet the following criteria:
        /// - Not an interface
        /// - It implements <see cref="ICanBePersisted" />
        /// - It also implements <see cref="IId{T}" />
        /// </summary>
        static bool IsRestrictableDocumentType(Type type)
        {
            // IsClosedTypeOf passes only when some implemented interface is a constructed
            // IId<...>. An open or unrelated interface does not count.
            return type.IsInterface is false
                   && type.IsAssignableTo<ICanBePersisted>()
                   && type.GetInterfaces().Any(i => i.IsClosedTypeOf(typeof(IId<>)));
        }

        /// <summary>
        /// Order matters here: discover the types, build the definitions, validate, then register.
        /// If validation throws, no restriction registration has been added to the builder.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            // GetTypes runs again for each assembly here. Abstract document types are kept so that
            // their subclasses can be identified below.
            var allDocumentTypes = assembliesThatProvideDocumentTypes.SelectMany(a => a.GetTypes())
                                                                     .Where(IsRestrictableDocumentType)
                .ToArray();

            var allAbstractDocumentTypes = allDocumentTypes.Where(t => t.IsAbstract)
                .ToArray();
            // Only concrete types that inherit from at least one abstract document type are kept.
            // A concrete document with no abstract document base is left out of this set, so it
            // gets a restriction only through an explicit definition.
            var allDerivedDocumentTypes = allDocumentTypes.Where(t => t.IsAbstract is false
                                                                      && allAbstractDocumentTypes.Any(b => b.IsAssignableFrom(t))
                ).ToArray();

            // Each definition type is instantiated once. The same instances feed the lookup and
            // PermissionScopes, so both see an identical set of definitions.
            var spaceDocumentRestrictionDefinitionTypes = GetAllSpaceDocumentRestrictionDefinitionTypes(allDerivedDocumentTypes);
            var allSpaceDocumentRestrictionDefinitions = spaceDocumentRestrictionDefinitionTypes.Select(CreateSpaceDocumentRestrictionDefinitionInstance)
                .ToArray();
            // The key is the first generic argument found up the definition's base chain. For a
            // non-generic definition deriving from SpaceDocumentRestrictionDefinition<Doc, X>, the
            // key is Doc. Several definitions can share one key, which is why a lookup is used
            // rather than a dictionary.
            var spaceDocumentRestrictionRegistrationLookup = allSpaceDocumentRestrictionDefinitions
                .ToLookup(drt => GetDocumentType(drt.GetType()), drt => drt.ConfigureRestriction());

            var systemDocumentRestrictionDefinitionTypes = GetAllSystemDocumentRestrictionDefinitionTypes(allDerivedDocumentTypes);
            var allSystemDocumentRestrictionDefinitions = systemDocumentRestrictionDefinitionTypes.Select(CreateSystemDocumentRestrictionDefinitionInstance)
                .ToArray();
            var systemDocumentRestrictionRegistrationLookup = allSystemDocumentRestrictionDefinitions
                .ToLookup(drt => GetDocumentType(drt.GetType()), drt => drt.ConfigureRestriction());

            // Writes the full list of discovered definition type names. This helps when validation
            // fails because a definition was not found where it was expected.
            logger.Verbose("These are all the document restriction definitions as part of diagnosing a failure of finding suitable subclassed {SpaceDocumentRestriction} and {SystemDocumentRestriction}: {DocumentRestrictionDefinitions}",
                           typeof(SpaceDocumentRestrictionDefinition<,>),
                           typeof(SystemDocumentRestrictionDefinition<,>),
                           spaceDocumentRestrictionDefinitionTypes.Concat(systemDocumentRestrictionDefinitionTypes).Select(e => e.FullName));

            // Must run before the registration loops. A failure throws
            // MissingOrInvalidRestrictionRegistration and ends Load.
            ValidateDocumentRestrictionRegistrations(spaceDocumentRestrictionRegistrationLookup, systemDocumentRestrictionRegistrationLookup);

            // Register all Restriction Definitions and Registrations!
            foreach (var documentRestrictionRegistration in spaceDocumentRestrictionRegistrationLookup)
            {
                // Each registration for a document type is added separately. Autofac returns the
                // last one for a single resolve and all of them for an IEnumerable resolve.
                foreach (var registration in documentRestrictionRegistration)
                {
                    RegisterSpaceDocumentRegistration(builder, documentRestrictionRegistration.Key, registration);
                }
            }

            foreach (var documentRestrictionRegistration in systemDocumentRestrictionRegistrationLookup)
            {
                foreach (var registration in documentRestrictionRegistration)
                {
                    RegisterSystemDocumentRegistration(builder, documentRestrictionRegistration.Key, registration);
                }
            }

            // Only the space definition types are registered as themselves, each as one instance
            // per root scope. The system definition types are not registered here.
            builder.RegisterTypes(spaceDocumentRestrictionDefinitionTypes)
                .AsSelf()
                .InstancePerRootLifetimeScope();
            // Picks every non-abstract type from the assembly of SpaceDocumentRestriction<> that
            // implements any closed IRestriction<,>. They are registered by concrete type, one per
            // lifetime scope.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.Assembly == typeof(SpaceDocumentRestriction<>).Assembly &&
                                                                                      t.GetInterfaces().Any(i => i.IsGenericType &&
                                                                                                                 i.GetGenericTypeDefinition() == typeof(IRestriction<,>)))
                )
                .AsSelf()
                .InstancePerLifetimeScope();

            // Register Access Checkers
            RegisterAccessCheckers(builder);

            // Register other stuff
            builder.RegisterType<AccessCheckerResolver>()
                .As<IAccessCheckerResolver>()
                .InstancePerDependency();
            builder.RegisterType<RestrictionResolver>()
                .As<IRestrictionResolver>()
                .InstancePerDependency();
            // Receives the space definition instances built above rather than new ones, and shares
            // them as a root-scope single instance.
            builder.Register(_ => new PermissionScopes(allSpaceDocumentRestrictionDefinitions))
                .As<IPermissionScopes>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<TenantVariableOwnerProvider>()
                .AsSelf();
            builder.RegisterType<ScopedUserRoleSurfaceAreaChecker>()
                .AsSelf();
            builder.RegisterType<InvitationEscalationChecker>()
                .AsSelf();
            builder.RegisterType<TeamEscalationChecker>()
                .AsSelf();
            builder.RegisterType<AccessEscalationEvaluator>()
                .As<IAccessEscalationEvaluator>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<RestrictionExpression>()
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<ModelAuthorizer>();
            builder.RegisterType<VariableRestrictionDataProvider>()
                .AsSelf();
            builder.RegisterType<VariableSetOwnerProvider>()
                .AsSelf();
            // Open generic registration: Autofac closes UnmodifiedDataProvider<,> on demand and
            // creates a new instance for each resolve.
            builder.RegisterGeneric(typeof(UnmodifiedDataProvider<,>))
                .InstancePerDependency();
            builder.RegisterType<SpaceFilterQueryProvider>()
                .As<ISpaceFilterQueryProvider>()
                .InstancePerRootLifetimeScope();
            builder.RegisterType<EventAllPartitionsFilter>()
                .As<IAllPartitionsFilter<Event>>();
        }

        /// <summary>
        /// Every model type listed here gets an IAccessChecker&lt;T&gt;. The checker is not built
        /// directly; each resolve asks IAccessCheckerResolver for it.
        /// </summary>
        private void RegisterAccessCheckers(ContainerBuilder builder)
        {
            void RegisterAccessChecker<T>() where T: class
            {
                // The factory runs on every resolve because of InstancePerDependency, so checkers
                // are never cached by the container.
                builder.Register(c => c.Resolve<IAccessCheckerResolver>().Resolve<T>())
                    .As<IAccessChecker<T>>()
                    .InstancePerDependency();
            }

            RegisterAccessChecker<SystemGarbageCollectionRequest>();
            RegisterAccessChecker<EventRetentionFileModel>();
            RegisterAccessChecker<ClusterSummary>();
            RegisterAccessChecker<VariableSet>();
            RegisterAccessChecker<LibraryVariableSet>();
            RegisterAccessChecker<Project>();
            RegisterAccessChecker<SchedulerState>();
            RegisterAccessChecker<SystemTaskLogs>();
            RegisterAccessChecker<ConfigurationSetting>();
            RegisterAccessChecker<WorkerDiscoveryRequest>();
            RegisterAccessChecker<DeploymentTargetDiscoveryRequest>();
            RegisterAccessChecker<User>();
            RegisterAccessChecker<Machine>();
            RegisterAccessChecker<DeploymentTarget>();
            RegisterAccessChecker<ArtifactContent>();
            RegisterAccessChecker<SystemReport>();
            RegisterAccessChecker<NsbEndpointManagement>();
            RegisterAccessChecker<ExtensionsInfo>();
            RegisterAccessChecker<DefectReportRequest>();
            RegisterAccessChecker<DefectResolveRequest>();
            RegisterAccessChecker<TelemetryFileDocument>();
            RegisterAccessChecker<Event>();
            RegisterAccessChecker<Deployment>();
            RegisterAccessChecker<ServerTask>();
            RegisterAccessChecker<ServiceAccountOidcIdentity>();
            RegisterAccessChecker<SigningKey>();
            RegisterAccessChecker<Tenant>();
            RegisterAccessChecker<SpaceGitHubAppConnection>();
            RegisterAccessChecker<PlatformHubGitHubAppConnection>();
            RegisterAccessChecker<SigningKeyConfiguration>();
            RegisterAccessChecker<ViewLiveStatusRequest>();
            RegisterAccessChecker<Runbook>();
            RegisterAccessChecker<PriorityTaskModel>();
            RegisterAccessChecker<PlatformHubConnectionConfiguration>();
            RegisterAccessChecker<Channel>();
            RegisterAccessChecker<ParentDeploymentEnvironment>();
            RegisterAccessChecker<ApiKey>();
            RegisterAccessChecker<DeploymentPermissionsReport>();
            RegisterAccessChecker<OpenTelemetryTraceFileExportConfiguration>();
        }

        /// <summary>
        /// Formats each entry as FullName(assembly path) for log output. The bool in each tuple is
        /// ignored.
        /// </summary>
        internal static IEnumerable<string> GetTypeFullNamesWithAssembly(IEnumerable<(Type type, bool)> types)
        {
            return types.Select(entry => entry.Item1.FullName + "(" + entry.Item1.Assembly.FullLocalPath() + ")");
        }

        /// <summary>
        /// Throws when any concrete restrictable document fails its scope check. Before throwing,
        /// it logs the passing types at Information and the failing types at Warning.
        /// </summary>
        private void ValidateDocumentRestrictionRegistrations(ILookup<Type, ISpaceRegistration> spaceDocumentRestrictionRegistrationLookup,
                                                              ILookup<Type, IRestrictionRegistration> systemDocumentRestrictionRegistrationLookup)
        {
            // Each concrete IsNotARestrictableModel<> subclass is created with Activator and asked
            // for its ModelType. Those model types are exempt from the check.
            var typesThatShouldNeverPerformARestrictableAction = GetShouldNeverExecuteRestrictionTypes()
                .Where(t => t.IsConcrete())
                .Select(t => (IIsNotARestrictableModel)Activator.CreateInstance(t))
                .Select(r => r.ModelType);

            // Checks every concrete restrictable type in the scanned assemblies, not only the
            // derived ones used to build definitions. So a standalone document still needs an
            // explicit definition.
            var missingDocumentRestrictions = assembliesThatProvideDocumentTypes.SelectMany(a => a.GetTypes())
                .Where(t => IsRestrictableDocumentType(t) && !t.IsAbstract)
                .Except(typesThatShouldNeverPerformARestrictableAction)
                .Select(d =>
                {
                    var typeValidityCheck = AreRestrictionsValidForDocument(d, spaceDocumentRestrictionRegistrationLookup, systemDocumentRestrictionRegistrationLookup);
                    return (d, typeValidityCheck);
                })
                .ToList();

            // Tuples with a false check are the failures. An empty result means validation passes
            // silently.
            var restrictionIssues = missingDocumentRestrictions.Where(r => r.typeValidityCheck is false)
                .ToArray();
            if (restrictionIssues.Any())
            {
                logger.Information("The following document(s) have valid restrictions: {Documents}",
                                   GetTypeFullNamesWithAssembly(missingDocumentRestrictions.Where(r => r.typeValidityCheck)));

                var ex = new MissingOrInvalidRestrictionRegistration(restrictionIssues.Select(r => r.d).ToArray());
                logger.Warning(ex,
                               "Some document(s) did not have valid restrictions: {Documents}",
                               GetTypeFullNamesWithAssembly(restrictionIssues));

                // The same exception instance that was logged is thrown, so the log and the
                // failure carry the same document list.
                throw ex;
            }
        }

        /// <summary>
        /// A system document needs at least one system registration, and a space-only document
        /// needs at least one space registration. A mixed-scope document needs both.
        /// </summary>
        static bool AreRestrictionsValidForDocument(Type documentType, ILookup<Type, ISpaceRegistration> spaceDocumentRestrictionRegistrationsByDocument, ILookup<Type, IRestrictionRegistration> systemDocumentRestrictionRegistrationsByDocument)
        {
            // The ILookup indexer returns an empty sequence for a missing key, so a document with
            // no definitions yields false rather than throwing.
            var spaceRestrictionsForDocument = spaceDocumentRestrictionRegistrationsByDocument[documentType].ToList();
            var systemRestrictionsForDocument = systemDocumentRestrictionRegistrationsByDocument[documentType].ToList();

            return documentType.IsSpaceModel() switch
            {
                false => systemRestrictionsForDocument.Any(),
                _ when documentType.IsMixedScopeModel() is false => spaceRestrictionsForDocument.Any(),
                // We know it's a mixed space/system type. If is does not have at least two then something is wrong.
                _ => spaceRestrictionsForDocument.Any() && systemRestrictionsForDocument.Any()
            };
        }

        static void RegisterSpaceDocumentRegistration(ContainerBuilder builder, Type documentType, IRestrictionRegistration registration)
        {
            registration.Register(builder)
                .As(typeof(IRestriction<,>).MakeGenericType(documentType, typeof(ISpacePartitionPrincipal)))
                .AsSelf()
                .InstancePerLifetimeScope();
        }

        static void RegisterSystemDocumentRegistration(ContainerBuilder builder, Type documentType, IRestrictionRegistration registration)
        {
            // Mirrors the space version, but closes IRestriction over ISystemPartitionPrincipal.
            registration.Register(builder)
                .As(typeof(IRestriction<,>).MakeGenericType(documentType, typeof(ISystemPartitionPrincipal)))
                .AsSelf()
                .InstancePerLifetimeScope();
        }

        /// <summary>
        /// The cast requires the definition to implement
        /// IDocumentRestrictionDefinition&lt;IRestrictionRegistration&gt;. Activator requires a
        /// public parameterless constructor.
        /// </summary>
        static IDocumentRestrictionDefinition<IRestrictionRegistration> CreateSystemDocumentRestrictionDefinitionInstance(Type t)
        {
            return (IDocumentRestrictionDefinition<IRestrictionRegistration>)Activator.CreateInstance(t);
        }

        static IDocumentRestrictionDefinition<ISpaceRegistration> CreateSpaceDocumentRestrictionDefinitionInstance(Type t)
        {
            return (IDocumentRestrictionDefinition<ISpaceRegistration>)Activator.CreateInstance(t);
        }

        /// <summary>
        /// System documents are the derived documents that do not implement IMayHaveSpace.
        /// Definitions come from subclasses of SystemDocumentRestrictionDefinition&lt;,&gt;.
        /// </summary>
        IReadOnlyList<Type> GetAllSystemDocumentRestrictionDefinitionTypes(IEnumerable<Type> allDerivedDocumentTypes)
        {
            // This split is only used to close generic definitions. Whether a document needs space
            // or system restrictions is decided later by IsSpaceModel and IsMixedScopeModel.
            var systemDocumentTypes = allDerivedDocumentTypes.Where(t => t.IsAssignableTo<IMayHaveSpace>() is false)
                .ToArray();

            var customDocumentRestrictionDefinitionTypes = GetCustomDocumentRestrictionDefinitionTypes(typeof(SystemDocumentRestrictionDefinition<,>));
            return GetDerivedDocumentRestrictionDefinitionTypes(customDocumentRestrictionDefinitionTypes, systemDocumentTypes);
        }

        /// <summary>
        /// Space documents are the derived documents that implement IMayHaveSpace. Definitions come
        /// from subclasses of SpaceDocumentRestrictionDefinition&lt;,&gt;.
        /// </summary>
        IReadOnlyList<Type> GetAllSpaceDocumentRestrictionDefinitionTypes(IEnumerable<Type> allDerivedDocumentTypes)
        {
            var spaceDocumentTypes = allDerivedDocumentTypes.Where(t => t.IsAssignableTo<IMayHaveSpace>())
                .ToArray();

            var customDocumentRestrictionDefinitionTypes = GetCustomDocumentRestrictionDefinitionTypes(typeof(SpaceDocumentRestrictionDefinition<,>));
            return GetDerivedDocumentRestrictionDefinitionTypes(customDocumentRestrictionDefinitionTypes, spaceDocumentTypes);
        }

        /// <summary>
        /// Uses the same discovery as the definitions, but it looks for subclasses of
        /// IsNotARestrictableModel&lt;&gt;.
        /// </summary>
        IReadOnlyList<Type> GetShouldNeverExecuteRestrictionTypes() => GetCustomDocumentRestrictionDefinitionTypes(typeof(IsNotARestrictableModel<>));

        /// <summary>
        /// Non-generic definitions are returned as they are. Generic definition classes are passed
        /// through TryConstruct, which closes their first parameter over its base type.
        /// </summary>
        Type[] GetCustomDocumentRestrictionDefinitionTypes(Type openGenericRestrictionRegistrationType)
        {
            return concreteRestrictionDefinitions.Where(t => IsResolvableDocumentRestrictionDefinition(t, openGenericRestrictionRegistrationType))
                .Select(t => t.IsGenericType ? TryConstruct(t) : t)
                .ToArray();
        }

        /// <summary>
        /// Combines three sources. The first is the explicit definitions. The second is definitions
        /// closed over each derived document with no explicit one, found by walking its base types.
        /// The third is definitions closed over the direct base type of each derived document.
        /// </summary>
        static Type[] GetDerivedDocumentRestrictionDefinitionTypes(Type[] closedDocumentRestrictionTypes, Type[] allDerivedDocumentTypes)
        {
            // The set of documents that already have an explicit definition. These documents are
            // skipped by the inheritance search.
            var closedDocumentRestrictionDocumentTypes = closedDocumentRestrictionTypes.Select(GetDocumentType)
                .ToHashSet();

            // Up to document type to find, recursively look up it's inheritance tree until we find one!
            var documentsThatDontExplicitlyHaveOne = allDerivedDocumentTypes.Where(t => closedDocumentRestrictionDocumentTypes.Contains(t) is false)
                .ToArray();
            // Example: with Def<Base> known and concrete Derived : Base lacking a definition, the
            // walk tests Derived and then Base. It matches Def<Base> and produces Def<Derived>.
            var derivedDocumentsPerspective = documentsThatDontExplicitlyHaveOne
                .Select(ddt => FindDocumentRestrictionFor(ddt, closedDocumentRestrictionTypes))
                .Where(x => x != null)
                .ToArray();

            // Up each documents inheritance tree for the documents that already have a restriction explicitly defined
            // (this will mean it ends up with multiple ways in which it can be resolved which is why the perspective from above is also used)
            var theAbstractDocumentsPerspective = allDerivedDocumentTypes.Select(t => t.BaseType)
                .Distinct()
                .Select(t => FindDocumentRestrictionFor(t, closedDocumentRestrictionTypes))
                .Where(x => x != null)
                .ToArray();

            // Union removes duplicate Type objects, so the same closed definition found by two
            // routes appears only once.
            return
                closedDocumentRestrictionTypes
                    .Union(derivedDocumentsPerspective)
                    .Union(theAbstractDocumentsPerspective)
                    .ToArray();
        }

        /// <summary>
        /// Returns null when the walk reaches object without a match. Callers filter out those
        /// nulls.
        /// </summary>
        private static Type FindDocumentRestrictionFor(Type documentTypeToFindRestrictionFor, Type[] documentRestrictionTypes)
        {
            var currentDocumentTypeTested = documentTypeToFindRestrictionFor;
            // The loop checks the starting type first and then each base type in turn, so the
            // nearest ancestor with a definition wins.
            while (currentDocumentTypeTested != typeof(object))
            {
                // A definition matches when its single generic argument is the tested type, or
                // when its generic parameter's base type is. SingleOrDefault throws if two
                // definitions match the same level.
                var match = documentRestrictionTypes
                    .Where(t => t.IsGenericType
                                && (t.GenericTypeArguments.SingleOrDefault() == currentDocumentTypeTested ||
                                    (t.ContainsGenericParameters && t.GetTypeInfo().GenericTypeParameters.SingleOrDefault()?.BaseType == currentDocumentTypeTested)))
                    .Select(t => GenerateNewDocumentsRestrictions(t.GetGenericTypeDefinition(), documentTypeToFindRestrictionFor))
                    .SingleOrDefault();

                // The returned type is closed over the original document type, not over the
                // ancestor that matched.
                if (match is not null)
                {
                    return match;
                }

                currentDocumentTypeTested = currentDocumentTypeTested.BaseType!;
            }

            return null!;
        }

        /// <summary>
        /// Swaps in the derived document as the only type argument of the definition's generic type
        /// definition.
        /// </summary>
        private static Type GenerateNewDocumentsRestrictions(Type template, Type derivedDocumentType)
        {
            return template.MakeGenericType(derivedDocumentType);
        }

        /// <summary>
        /// Walks up the definition's base chain until it reaches a generic type, then returns that
        /// type's first generic argument. The first argument is the document type.
        /// </summary>
        private static Type GetDocumentType(Type customDocumentRestrictionType)
        {
            var typeToScan = customDocumentRestrictionType;
            while (true)
            {
                if (typeToScan.IsGenericType)
                {
                    return typeToScan.GetGenericArguments()
                        .First();
                }

                typeToScan = typeToScan.BaseType!;
            }
        }

        /// <summary>
        /// Example: for Def&lt;T&gt; where T : Base, the generic parameter's BaseType is Base, so
        /// the result is Def&lt;Base&gt;. Any further arguments remain generic parameters.
        /// </summary>
        static Type TryConstruct(Type openType)
        {
            var args = openType.GetGenericArguments();
            var baseType = args.First()
                .BaseType!;
            args[0] = baseType;
            return openType.MakeGenericType(args);
        }

        /// <summary>
        /// Returns true when the type itself or any of its base classes is built from the given
        /// open generic.
        /// </summary>
        static bool IsResolvableDocumentRestrictionDefinition(Type type, Type openGenericRestrictionRegistrationType)
        {
            return IsSubclassOfRawGeneric(openGenericRestrictionRegistrationType, type);
        }

        /// <summary>
        /// Compares generic type definitions, so SpaceDocumentRestrictionDefinition&lt;A, B&gt;
        /// matches the open SpaceDocumentRestrictionDefinition&lt;,&gt;. Interfaces are not
        /// searched, only the class chain.
        /// </summary>
        static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
        {
            // The loop stops at object, or at null when a base type is missing. If no ancestor
            // matched by then, the result is false.
            while (toCheck != null && toCheck != typeof(object))
            {
                var genericTypeToCheck = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == genericTypeToCheck)
                {
                    return true;
                }

                toCheck = toCheck.BaseType!;
            }

            return false;
        }
    }
}
