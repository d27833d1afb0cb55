/*
 * Autofac module that finds every document restrictions class, creates one instance of each
 * concrete one up front, and registers those classes with the restriction types they declare.
 * Restriction classes come from the assembly holding DocumentRestrictions<>. They are then
 * extended to document subclasses found in extension assemblies and the Project assembly: a
 * subclass gets its ancestor's generic restrictions closed on itself, or
 * NoExplicitDocumentRestrictions<> when no ancestor has any. The declared restriction types are
 * resolved per lifetime scope and initialised on activation, and the permission ones are keyed by
 * their owner so a PermissionScopeRelationshipsProvider can be built for each restrictions class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Octopus.CoreUtilities;
using Octopus.Core.Security.Permissions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Features;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Repository.Indexing;
using CalvaDor.Spaces;
using Octopus.Shared.Util;
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionsModule : Autofac.Module
    {
        /// <summary>
        /// Union removes duplicates, so the Project assembly is scanned once even if it is also
        /// listed as an extension assembly.
        /// </summary>
        public static IEnumerable<Assembly> AssembliesThatProvideDocumentTypes => ExtensionAssemblies.GetAll().Select(ea => ea.Item1)
            .Union(new[] {typeof(Core.Model.Projects.Project).Assembly});

        protected override void Load(ContainerBuilder builder)
        {
            var restrictionTypes = GetAllDocumentRestrictionsTypes();
            builder
                .RegisterTypes(restrictionTypes)
                .AsSelf().SingleInstance();

            //we need the list of all restrictions here
            builder.RegisterAssemblyTypes(typeof(Restriction<>).Assembly
                    ).Where(t => t.IsClosedTypeOf(typeof(IRestriction<>)))
                .AsSelf().InstancePerLifetimeScope();

            // Instantiated at build time through a parameterless constructor, so their
            // RestrictionRegistrations can be read before the container exists; open generic
            // definitions are skipped.
            var restrictions = restrictionTypes.Where(IsConcrete)
                .Select(CreateDocumentRestrictionsInstance)
                .ToList();

            restrictions
                .SelectMany(r => r.RestrictionRegistrations, (r, rr) => (r, rr))
                .ForEach(r =>
                {
                    var registration = builder.RegisterType(r.rr.RestrictionType)
                        .InstancePerLifetimeScope().AsImplementedInterfaces().AsSelf()
                        .OnActivating(handler => r.rr.Initialize(handler.Instance));

                    if (r.rr.RestrictionType.IsAssignableTo<IDocumentPermissions>())
                        registration.Keyed<IDocumentPermissions>(r.r.GetType());
                });


            RegisterDependenciesForRestrictionsInGlobalScope(builder);
            
            restrictions.ForEach(r =>
            {
                // Each provider resolves the keyed set for its own restrictions instance and pairs
                // that set with the instance.
                builder.Register(c => new PermissionScopeRelationshipsProvider(c.ResolveKeyed<IEnumerable<IDocumentPermissions>>(r.GetType()), r));
            });
            
            builder.RegisterGeneric(typeof(CompositeRestriction<>)).AsSelf();
            builder.RegisterGeneric(typeof(TypedCompositeRestriction<,,>)).AsSelf();

            builder.RegisterType<TypeRestrictionResolver>().As<ITypeRestrictionResolver>().InstancePerLifetimeScope();

            builder.RegisterType<PermissionScopes>().As<IPermissionScopes>().SingleInstance();
            builder.RegisterType<RestrictionSqlClause>().SingleInstance();
            builder.RegisterType<PermissionsQueryRestrictor>().AsSelf().InstancePerDependency();
            builder.RegisterType<ModelAuthorizer>();

            builder.RegisterType<RestrictionsValidator>().As<IRestrictionsValidator>();

            // Per dependency, so every consumer gets its own empty cache of unmodified data.
            builder.RegisterGeneric(typeof(RestrictionDataModificationStore<,,>)).InstancePerDependency();

            typeof(IRestrictionDataGetter<,>)
                .Assembly.GetTypes()
                .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRestrictionDataGetter<,>)))
                .ForEach(t =>
            {
                if (t.IsGenericType) builder.RegisterGeneric(t).AsSelf();
                else builder.RegisterType(t).AsSelf();
            });
        }
        
        private void RegisterDependenciesForRestrictionsInGlobalScope(ContainerBuilder builder)
        {
            // Every member of NullSpacesCache throws NotImplementedException, so any use of spaces
            // through this registration fails at call time.
            builder.RegisterType<NullSpacesCache>().As<ISpacesCache>();
        }

        public static IDocumentRestrictions CreateDocumentRestrictionsInstance(Type t) => (IDocumentRestrictions) Activator.CreateInstance(t);

        public static Type[] GetAllDocumentRestrictionsTypes()
        {
            var coreDocumentRestrictionsTypes = GetCustomDocumentRestrictionsTypes();
            // Assemblies register document types in one of two ways.
            // 1) They contain a document map, like most Octopus document types
            // 2) They register their document types via Server.DocumentTypes.Add
            var allTypesInAssembly = AssembliesThatProvideDocumentTypes.SelectMany(a => a.GetTypes()).ToArray();
            // The scanned types are searched for subclasses of document types that already have
            // restrictions.
            var extensionDocumentRestrictionsTypes = GetDerivedDocumentRestrictionsTypes(coreDocumentRestrictionsTypes, allTypesInAssembly);

            // Union drops duplicates, including derived lookups that returned restrictions already
            // in the core list.
            return coreDocumentRestrictionsTypes.Union(extensionDocumentRestrictionsTypes).ToArray();
        }

        /// <summary>
        /// Generic restriction classes are closed by TryConstruct; those it cannot close stay open
        /// and are later filtered out by IsConcrete.
        /// </summary>
        static Type[] GetCustomDocumentRestrictionsTypes()
        {
            // Start with all the custom types (those that directly derive from DocumentRestrictions<>, which contains helpers to build restrictions)
            return typeof(DocumentRestrictions<>)
                .Assembly.GetTypes()
                .Where(IsResolvableDocumentRestrictions)
                .Select(t => t.IsGenericType ? TryConstruct(t) : t).ToArray();
        }

        static Type[] GetDerivedDocumentRestrictionsTypes(Type[] customDocumentRestrictionTypes, Type[] allTypesInAssembly)
        {
            //Lookup so you can find a collection of all the custom restriction types by document type
            var customRestrictionsByDocumentType = customDocumentRestrictionTypes
                .Where(IsConcrete)
                .Select(GetDocumentType)
                .ToLookup(pair => pair.DocumentType, pair => pair.RestrictionType)
                .ToDictionary(l => l.Key, l => l.ToArray());
            // ToArray fixes the derived types before FindDocumentRestrictionsFor adds keys to the
            // dictionary, which would otherwise invalidate the Keys enumeration. A type below two
            // keyed types appears twice; the second call finds it as an exact key and returns what
            // the first call generated.
            return customRestrictionsByDocumentType.Keys.SelectMany(dt => GetAllDerviedTypes(dt, allTypesInAssembly))
                .ToArray()
                .SelectMany(ddt => FindDocumentRestrictionsFor(ddt, customRestrictionsByDocumentType))
                .ToArray();
        }

        /// <summary>
        /// Non-generic types and closed generics count; open definitions such as R&lt;&gt; do not.
        /// </summary>
        public static bool IsConcrete(Type t) => t.IsGenericType == false || t.IsConstructedGenericType;

        static Type[] FindDocumentRestrictionsFor(Type derivedDocumentType, IDictionary<Type, Type[]> customRestrictionsByDocumentType)
        {
            var type = derivedDocumentType;
            while (true)
            {
                // No ancestor up to object has restrictions, so the derived type gets
                // NoExplicitDocumentRestrictions closed on itself.
                if (type == null || type == typeof(object))
                    return new[] {GenerateNewDocumentsRestrictions(typeof(NoExplicitDocumentRestrictions<>), derivedDocumentType, customRestrictionsByDocumentType)};

                if (customRestrictionsByDocumentType.TryGetValue(type, out var foundTypes))
                {
                    // An exact match returns the restrictions already listed for this type.
                    if (type == derivedDocumentType) return foundTypes;
                    // Restrictions found on an ancestor are re-closed on the derived type; e.g. if
                    // D has R<D> and E : D has none, E gets R<E>.
                    return foundTypes.Select(baseDocumentRestrictionTypes => GenerateNewDocumentsRestrictions(
                        baseDocumentRestrictionTypes.GetGenericTypeDefinition(), 
                        derivedDocumentType, 
                        customRestrictionsByDocumentType)).ToArray();
                }

                type = type.BaseType;
            }
        }

        static Type GenerateNewDocumentsRestrictions(Type template, Type derivedDocumentType, IDictionary<Type, Type[]> customRestrictionsByDocumentType)
        {
            Type[] ExistingDocumentTypeRestrictions()
            {
                if (!customRestrictionsByDocumentType.TryGetValue(derivedDocumentType, out var existingTypes))
                    return new Type[0];
                return existingTypes;
            }

            var result = template.MakeGenericType(derivedDocumentType);
            // Records the new type under the derived type, so a later lookup for that type finds
            // it as an exact match instead of generating again.
            customRestrictionsByDocumentType[derivedDocumentType] = ExistingDocumentTypeRestrictions().Concat(new[] {result}).ToArray();
            return result;
        }

        static IEnumerable<Type> GetAllDerviedTypes(Type baseDocumentType, Type[] typesToInspect)
        {
            // Recurses through each subclass, so grandchildren are included; Union removes
            // repeats.
            var derivedDocumentTypes = typesToInspect.Where(t => t.IsSubclassOf(baseDocumentType)).ToArray();
            if (derivedDocumentTypes.IsNullOrEmpty())
                return derivedDocumentTypes;
            return derivedDocumentTypes.Union(derivedDocumentTypes.SelectMany(ddt => GetAllDerviedTypes(ddt, typesToInspect)));
        }

        public static (Type DocumentType, Type RestrictionType) GetDocumentType(Type customDocumentRestrictionType)
        {
            var type = customDocumentRestrictionType;
            while (true)
            {
                // The first generic type in the base chain supplies the document type, which must
                // be its single argument; e.g. X : DocumentRestrictions<D> gives (D, X).
                if (type.IsGenericType) return (type.GetGenericArguments().Single(), customDocumentRestrictionType);
                type = type.BaseType;
            }
        }

        static Type TryConstruct(Type openType)
        {
            // For a generic definition the argument is a type parameter, whose BaseType is its
            // class constraint or object; e.g. F<T> where T : B becomes F<B> when B implements
            // IId.
            var documentType = openType.GetGenericArguments().Single().BaseType;
            if (!typeof(IId).IsAssignableFrom(documentType))
                return openType;
            return openType.MakeGenericType(documentType);
        }

        static bool IsResolvableDocumentRestrictions(Type type) => IsSubclassOfRawGeneric(typeof(DocumentRestrictions<>), type);

        static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
        {
            // Abstract types are rejected; otherwise the type and each of its bases are compared
            // by generic definition to DocumentRestrictions<>.
            if (toCheck.IsAbstract) return false;
            while (toCheck != null && toCheck != typeof(object))
            {
                var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
                if (generic == cur)
                    return true;
                toCheck = toCheck.BaseType;
            }
            return false;
        }
    }
    
    class NullSpacesCache : ISpacesCache
    {
        public IEnumerable<Core.Model.Spaces.Space> AllSpaces => throw new NotImplementedException();

        public Maybe<Core.Model.Spaces.Space> GetSpace(string spaceId)
        {
            throw new NotImplementedException();
        }

        public Core.Model.Spaces.Space DefaultSpaces => throw new NotImplementedException();
    }
}
