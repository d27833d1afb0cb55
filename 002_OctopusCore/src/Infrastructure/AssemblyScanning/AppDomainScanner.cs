using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.AssemblyScanning
{
    /// <summary>
    /// Scans the loaded assemblies once and caches every result under one lock, so assemblies
    /// loaded after the first scan never show up in any list.
    /// </summary>
    public static class AppDomainScanner
    {
        // This value defines assembly names that should not be treated as being declared in this repository
        // in the context of assembly scanning. Reasons for including the assemblies above vary:
        // - the assemblies are found here but defined elsewhere
        // - the assemblies are defined here but should be treated differently
        //
        // It's probably easier to exclude here explicitly than it is to implement heuristics around "is this assembly declared here?" so maybe
        // you don't include your new project here, unless it contains things that aren't defined here that we can't easily separate.
        static readonly HashSet<string> NotDeclaredInThisRepositoryAssemblyNames = new()
        {
            "Octopus.1Password.Sdk",
            "Octopus.Acme",
            "Octopus.Calamari.ConsolidatedPackage",
            "Octopus.Calamari.ConsolidatedPackage.Api",
            "Octopus.Client",
            "Octopus.CoreParsers.Hcl",
            "octopus.dbup.sqlserver",
            "Octopus.Dependencies.AWSCLI32",
            "Octopus.DynamicWorkers.Client",
            "Octopus.LibGit2Sharp",
            "Octopus.Ocl",
            "Octopus.OpenFeature.Provider",
            "Octopus.Regorus.Binding",
            "CalvaDor.Client",
            "CalvaDor.Extensibility",
            "CalvaDor.Extensibility.Authentication",
            "CalvaDor.Extensibility.Authentication.DirectoryServices",
            "CalvaDor.Extensibility.Authentication.Ldap",
            "CalvaDor.Extensibility.Authentication.OctopusID",
            "CalvaDor.Extensibility.Authentication.OpenIDConnect",
            "CalvaDor.Extensibility.Authentication.OpenIDConnect.Common",
            "Octopus.Shared",
            "Octopus.Shellfish",
            "Octopus.Tentacle.Client",
            "Octopus.Tentacle.Contracts",
            "Octopus.TinyTypes",
            "Octopus.TinyTypes.Json",
            "Octopus.TinyTypes.TypeConverters",
            "Octopus.Versioning",
        };

        /// <summary>
        /// Blank names count as not declared here, so nameless assemblies never reach the
        /// repository-only lists.
        /// </summary>
        static bool IsDeclaredInThisRepository(string assemblyName)
            => !string.IsNullOrWhiteSpace(assemblyName) && !NotDeclaredInThisRepositoryAssemblyNames.Contains(assemblyName);

        /// <summary>
        /// A null name is treated as not external, so the caller decides what to do with it rather
        /// than having it skipped here.
        /// </summary>
        static bool IsExternalDependency(string assemblyName)
        {
            if (assemblyName is null)
                return false;

            // Exact names are checked first; anything not listed falls through to the prefix
            // checks below.
            if (assemblyName is "netstandard" or "NJsonSchema" or "mscorlib"
                or "Acornima" or "SqlAlias" or "Globfish" or "BouncyCastle.Cryptography"
                or "dbup-core" or "DotNetEnv" or "CsvHelper" or "ZstdSharp" or "FluentValidation"
                or "HtmlAgilityPack" or "Std.UriTemplate" or "JsonDiffPatchDotNet" or "Namotion.Reflection"
                or "LibGit2Sharp" or "Renci.SshNet" or "MailKit" or "Octokit" or "Sprache" or "MimeKit"
                or "Markdig" or "TimeZoneConverter" or "NCrontab.Advanced" or "Yarp.ReverseProxy" or "TimeZoneNames"
                or "SharpCompress" or "YamlDotNet" or "Polly.Core" or "MurmurHash" or "spkl.Diffs" or "Polly" or "BrotliSharpLib"
                or "dbup-sqlserver" or "Glob" or "Jint" or "NJsonSchema.Annotations" or "Novell.Directory.Ldap.NETStandard"
                or "RamlToOpenApiConverter")
            {
                return true;
            }

            // This list is growing, so we only include prefixes here rather than every possible assembly.
            return (assemblyName.StartsWith("Microsoft", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("System.", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Autofac", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("AWSSDK", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Azure", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Google", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Grpc", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("JetBrains", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Newtonsoft", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Nito", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("NLog", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("NodaTime", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("NuGet", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("NServiceBus", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("NJsonSchema", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("OpenTelemetry", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Serilog", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("SumoLogic", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Swashbuckle", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("xunit", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("protobuf", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("WireMock", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("Handlebars", StringComparison.Ordinal)
            );
        }

        /// <summary>
        /// Dynamic assemblies have no file behind them and are never treated as Octopus assemblies.
        /// </summary>
        static bool IsOctopusAssembly(Assembly assembly)
        {
            if (!assembly.IsDynamic)
            {
                var assemblyName = assembly.GetName().Name;
                if (assemblyName != null && assemblyName.Length > 0)
                    return IsOctopusAssembly(assemblyName);
            }

            // There is no name, or it's a dynamic assembly.
            return false;
        }

        /// <summary>
        /// The match ignores case, so "octopus.dbup.sqlserver" counts as an Octopus assembly even
        /// though it is lower case.
        /// </summary>
        static bool IsOctopusAssembly(string assemblyName)
        {
            // We make all assemblies name start with "Octopus" as a style thing to make them easy to find.
            return assemblyName != null && (assemblyName.StartsWith("Octopus", StringComparison.OrdinalIgnoreCase) || assemblyName.StartsWith("CalvaDor", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Set once the referenced-assembly walk has run, so the second loader does not walk the
        /// graph again.
        /// </summary>
        static bool referencedAssembliesHaveBeenEagerlyLoaded;
        static Assembly[]? nonOctopusAssemblies;
        static Assembly[]? octopusAssemblies;
        static Assembly[]? allAssemblies;
        static Assembly[]? octopusAssembliesInThisRepository;
        static Type[]? octopusTypes;
        static Type[]? nonAbstractOctopusTypes;
        static Type[]? octopusTypesInThisRepository;
        static Type[]? nonAbstractOctopusTypesInThisRepository;
        static MethodInfo[]? octopusMethodsInThisRepository;
        static Dictionary<string, Type>? messageBusEventTypes;

        /// <summary>
        /// A single lock guards every cache; the properties call each other while holding it, which
        /// works only because C# locks are re-entrant.
        /// </summary>
        static readonly object Gate = new();

        /// <summary>
        /// The assemblies we want to scan.
        /// We do this all ahead of time because enumerating the GetAssemblies method looks cheap but
        /// actually has to parse assemblies every call. Assemblies loaded after the first call are not included.
        /// </summary>
        public static Assembly[] AllAssemblies
        {
            get
            {
                lock (Gate)
                {
                    if (allAssemblies != null) return allAssemblies;

                    // The Octopus assemblies come first in the combined array, followed by the
                    // rest.
                    if (octopusAssemblies == null)
                        octopusAssemblies = LoadOctopusAssemblies();
                    if (nonOctopusAssemblies == null)
                        nonOctopusAssemblies = LoadNonOctopusAssemblies();

                    allAssemblies = new Assembly[octopusAssemblies.Length + nonOctopusAssemblies.Length];
                    Array.Copy(octopusAssemblies, 0, allAssemblies, 0, octopusAssemblies.Length);
                    Array.Copy(nonOctopusAssemblies, 0, allAssemblies, octopusAssemblies.Length, nonOctopusAssemblies.Length);
                    return allAssemblies;
                }
            }
        }

        public static Assembly[] OctopusAssemblies
        {
            get
            {
                lock (Gate)
                {
                    if (octopusAssemblies != null) return octopusAssemblies;

                    octopusAssemblies = LoadOctopusAssemblies();
                    return octopusAssemblies;
                }
            }
        }

        public static Assembly[] OctopusAssembliesInThisRepository
        {
            get
            {
                lock (Gate)
                {
                    if (octopusAssembliesInThisRepository != null) return octopusAssembliesInThisRepository;

                    // The null-forgiving name is fine because every assembly here has already
                    // passed the non-empty name check in IsOctopusAssembly.
                    octopusAssembliesInThisRepository = OctopusAssemblies.Where(a => IsDeclaredInThisRepository(a.GetName().Name!)).ToArray();
                    return octopusAssembliesInThisRepository;
                }
            }
        }

        static Assembly[] LoadOctopusAssemblies()
        {
            // Loading the references first means GetAssemblies below also returns assemblies that
            // are referenced but were not yet loaded.
            EagerlyLoadReferencedAssemblies(AppDomain.CurrentDomain.GetAssemblies());
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && IsOctopusAssembly(a.GetName().Name!)).ToArray();
        }

        static Assembly[] LoadNonOctopusAssemblies()
        {
            EagerlyLoadReferencedAssemblies(AppDomain.CurrentDomain.GetAssemblies());
            // This keeps assemblies that are neither Octopus nor known external dependencies, such
            // as the application's own unprefixed assemblies.
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !IsOctopusAssembly(a.GetName().Name!) && !IsExternalDependency(a.GetName().Name!))
                .ToArray();
        }

        /// <summary>
        /// Runs only once per process; the set is seeded with the full names already loaded so they
        /// are not loaded again.
        /// </summary>
        static void EagerlyLoadReferencedAssemblies(Assembly[] assemblies)
        {
            if (referencedAssembliesHaveBeenEagerlyLoaded)
                return;

            var loadedAssemblies = new HashSet<string>();
            foreach (var loadedAssembly in assemblies)
            {
                loadedAssemblies.Add(loadedAssembly.GetName().FullName!);
            }

            foreach (var assembly in assemblies)
                EagerlyLoadReferencedAssemblies(assembly, loadedAssemblies);

            referencedAssembliesHaveBeenEagerlyLoaded = true;
        }

        static void EagerlyLoadReferencedAssemblies(Assembly assembly, HashSet<string> loadedAssemblies)
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                // We don't want to eagerly load /all/ the assemblies because we need to scan for dynamically-loaded extensions after they've been loaded.
                // We need to keep this list up-to-date with other assemblies we don't want to eagerly-load.

                if (IsExternalDependency(name.Name!)) continue;
                // Comparing full names means a second version of the same assembly is still loaded
                // and walked.
                if (loadedAssemblies.Contains(name.FullName)) continue;

                try
                {
                    // The name is added before loading so that a reference cycle or a failed load
                    // is not retried.
                    loadedAssemblies.Add(name.FullName);
                    // The walk recurses depth first through each newly loaded assembly's own
                    // references.
                    EagerlyLoadReferencedAssemblies(AppDomain.CurrentDomain.Load(name), loadedAssemblies);
                }
                catch (Exception)
                {
                    // Squash. Failing to load external dependencies should not stop us loading.
                }
            }
        }

        /// <summary>
        /// Throws if any given assembly is not an Octopus assembly, because only Octopus types are
        /// in the cached type list being filtered.
        /// </summary>
        public static IEnumerable<Type> AllTypesInAssemblies(IReadOnlyCollection<Assembly> assemblies)
        {
            // An empty input returns without touching the type cache, so it is not built just for
            // this.
            if (assemblies.Count == 0)
                return Enumerable.Empty<Type>();

            var assembliesSet = new HashSet<Assembly>();
            // Make sure to check that all of these are actually Octopus types
            foreach (var asm in assemblies)
            {
                if (!IsOctopusAssembly(asm))
                    throw new Exception($"Assembly {asm.GetName().Name} is not an Octopus assembly");

                assembliesSet.Add(asm);
            }

            // Once that is confirmed, we can just check for the type in the cache of all types
            return OctopusTypes.Where(a => assembliesSet.Contains(a.Assembly));
        }
        public static Type[] OctopusTypes
        {
            get
            {
                lock (Gate)
                {
                    if (octopusTypes != null)
                        return octopusTypes;

                    // An assembly whose types fail to load adds no types at all, instead of the
                    // partial list the exception may carry.
                    octopusTypes = OctopusAssemblies
                        .SelectMany(a =>
                        {
                            try
                            {
                                return a.DefinedTypes.ToArray();
                            }
                            catch (ReflectionTypeLoadException)
                            {
                                // this can happen in the CI server where a manifest is scanned for a new version of
                                // Octopus containing a new version of Octopus.Shared.
                                return Array.Empty<Type>();
                            }
                            catch (TypeLoadException)
                            {
                                // this can happen in the CI server where a manifest is scanned for a new version of
                                // Octopus containing a new version of Octopus.Shared.
                                return Array.Empty<Type>();
                            }
                        })
                        .Where(t =>
                            // Anonymous types don't have a namespace.
                            t.Namespace is not null &&
                            // Compiler-generated types get names starting with '<', like <Something>d__12.
                            !t.Name.StartsWith("<") &&
                            // Skip types marked as compiler generated.
                            !t.GetCustomAttributes<System.Runtime.CompilerServices.CompilerGeneratedAttribute>().Any() &&
                            // This covers cases like async state machines, where types are generated based on the enclosing type name.
                            !typeof(System.Runtime.CompilerServices.IAsyncStateMachine).IsAssignableFrom(t)).ToArray();

                    return octopusTypes;
                }
            }
        }

        /// <summary>
        /// Interfaces count as abstract, so they are excluded here too.
        /// </summary>
        public static Type[] NonAbstractOctopusTypes
        {
            get
            {
                lock (Gate)
                {
                    if (nonAbstractOctopusTypes != null)
                        return nonAbstractOctopusTypes;

                    nonAbstractOctopusTypes = OctopusTypes.Where(t => !t.IsAbstract).ToArray();

                    return nonAbstractOctopusTypes;
                }
            }
        }
        public static Type[] OctopusTypesInThisRepository
        {
            get
            {
                lock (Gate)
                {
                    if (octopusTypesInThisRepository != null)
                        return octopusTypesInThisRepository;

                    octopusTypesInThisRepository = OctopusTypes
                        .Where(t => IsDeclaredInThisRepository(t.Assembly.GetName().Name!))
                        .ToArray();

                    return octopusTypesInThisRepository;
                }
            }
        }

        public static Type[] NonAbstractOctopusTypesInThisRepository
        {
            get
            {
                lock (Gate)
                {
                    if (nonAbstractOctopusTypesInThisRepository != null)
                        return nonAbstractOctopusTypesInThisRepository;

                    nonAbstractOctopusTypesInThisRepository = OctopusTypesInThisRepository.Where(t => !t.IsAbstract).ToArray();

                    return nonAbstractOctopusTypesInThisRepository;
                }
            }
        }

        public static MethodInfo[] OctopusMethodsInThisRepository
        {
            get
            {
                lock (Gate)
                {
                    if (octopusMethodsInThisRepository != null)
                        return octopusMethodsInThisRepository;

                    // DeclaredOnly stops inherited methods from being counted again on every
                    // derived type.
                    octopusMethodsInThisRepository = OctopusTypesInThisRepository.SelectMany(t => t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        .Where(m => m.DeclaringType is not null)
                        .ToArray();

                    return octopusMethodsInThisRepository;
                }
            }
        }

        /// <summary>
        /// The key is each type's friendly name, so two distinct types with the same friendly name
        /// make the first access throw.
        /// </summary>
        public static Dictionary<string, Type> MessageBusEventTypes
        {
            get
            {
                bool IsMessageBusEventType(Type arg) => arg.IsAssignableTo(typeof(IEvent)) && arg is {
                    IsInterface: false,
                    IsAbstract: false
                };

                lock (Gate)
                {
                    if (messageBusEventTypes != null)
                        return messageBusEventTypes;

                    // Adds concrete IEvent types to the event types that handlers declare, which
                    // may come from outside these assemblies.
                    var eventTypesFromAssembly = NonAbstractOctopusTypesInThisRepository.Where(IsMessageBusEventType);
                    var eventTypesFromHandlerMethods = NonAbstractOctopusTypesInThisRepository.SelectMany(t => t.GetEventTypesForMessageBusHandler());

                    //We use ToDictionary here so we get an exception if we have a duplicate type
                    messageBusEventTypes = eventTypesFromAssembly
                        .Union(eventTypesFromHandlerMethods)
                        .Distinct()
                        .ToDictionary(type => type.FriendlyName(), type => type);

                    return messageBusEventTypes;
                }
            }
        }
    }
}
