/*
 * Builds a lookup, once per process, from gRPC method paths such as /package.Service/Method to
 * their call type by reflecting over the CalvaDor assembly. The static constructor runs Initialize
 * before first use. Service implementations are found through their generated nested base classes,
 * and the service name comes from the generated Descriptor. Each public method is classified by
 * its stream parameters. Setup failures are logged rather than thrown, so the cache may end up
 * empty or partial, and lookups simply read it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Grpc.Core;
using Serilog;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public static class GrpcMethodTypeResolver
{
    /// <summary>
    /// Keyed by /{service full name}/{method name}; values are the streaming kind found for that
    /// method.
    /// </summary>
    private static readonly ConcurrentDictionary<string, MethodType> MethodTypeCache = new();
    /// <summary>
    /// Set after a scan attempt even when the scan failed, but stays false if finding the assembly
    /// failed.
    /// </summary>
    private static bool isInitialized;

    static GrpcMethodTypeResolver() => Initialize();

    private static void Initialize()
    {
        if (isInitialized) return;

        // Single throws when no assembly, or more than one, is named CalvaDor. That lands in the
        // outer catch, which logs a warning and leaves the cache empty, so every TryGetMethodType
        // call then returns false.
        try
        {
            // Scan the CalvaDor assembly
            var serverAssembly = Octopus.Core.Infrastructure.AssemblyScanning.AppDomainScanner.OctopusAssembliesInThisRepository.Single(a => a.GetName().Name == "CalvaDor");

            try
            {
                // A scan error, such as a type that fails to load, is logged only at debug level;
                // any entries added before the error stay in the cache.
                ScanAssemblyForGrpcServices(serverAssembly);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to scan assembly {Assembly} for gRPC services", serverAssembly.FullName);
            }

            isInitialized = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to initialize gRPC method type resolver");
        }
    }

    /// <summary>
    /// Unknown paths have no fallback: the result is false, with methodType left at its default.
    /// </summary>
    public static bool TryGetMethodType(string grpcPath, out MethodType methodType)
    {
        return MethodTypeCache.TryGetValue(grpcPath, out methodType);
    }

    public static IReadOnlyDictionary<string, MethodType> GetAllMethodTypes()
    {
        return MethodTypeCache.AsReadOnly();
    }

    private static void ScanAssemblyForGrpcServices(Assembly assembly)
    {
        var types = assembly.GetTypes();

        foreach (var type in types)
        {
            if (!type.IsClass || type.IsAbstract) continue;

            // Check if this type inherits from a gRPC service base class
            var baseType = type.BaseType;
            // Generated gRPC code nests a base class named {Service}Base inside the service's
            // static class. For example, GreeterImpl : Greeter.GreeterBase gives declaring type
            // Greeter; a base ending in Base that is not nested is skipped.
            if (baseType == null || !baseType.Name.EndsWith("Base")) continue;

            var declaringType = baseType.DeclaringType;
            if (declaringType == null) continue;

            var grpcServiceName = GetGrpcServiceName(declaringType);
            if (grpcServiceName == null) continue;

            // Discover methods available on the gRPC service
            var methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);

            // DeclaredOnly limits this to public instance methods written on the implementing
            // class, overrides included; base methods that are not overridden produce no entry.
            foreach (var method in methods)
            {
                var methodType = DetermineMethodType(method);
                if (methodType is not null)
                {
                    var grpcPath = $"/{grpcServiceName}/{method.Name}";
                    // TryAdd keeps the first entry when two methods yield the same path, for
                    // example overloads.
                    MethodTypeCache.TryAdd(grpcPath, methodType.Value);
                }
            }
        }
    }

    private static string? GetGrpcServiceName(Type declaringType)
    {
        // Look for the Descriptor property which contains the service name
        var descriptorProperty = declaringType.GetProperty("Descriptor", BindingFlags.Static | BindingFlags.Public);
        // The generated Descriptor's FullName gives the proto service name, for example
        // greet.Greeter, so paths become /greet.Greeter/SayHello. If that FullName is absent, null
        // is returned and the type is skipped.
        if (descriptorProperty != null)
        {
            // A reflection error here, or a missing Descriptor, falls back to the CLR name with
            // '+' replaced: Ns.Outer+Greeter becomes Ns.Outer.Greeter.
            try
            {
                var descriptor = descriptorProperty.GetValue(null);
                var servicePathProperty = descriptor?.GetType().GetProperty("FullName");
                return servicePathProperty?.GetValue(descriptor) as string;
            }
            catch
            {
                // Fall through to default implementation
            }
        }

        // Fallback: use the type name
        return declaringType.FullName?.Replace('+', '.');
    }

    private static MethodType? DetermineMethodType(MethodInfo method)
    {
        var parameters = method.GetParameters();
        // Parameterless methods are not classified and get no cache entry.
        if (parameters.Length == 0) return null;

        var hasRequestStreamParam = false;
        var hasResponseStreamParam = false;

        // Check all parameters to determine if this is a streaming method
        foreach (var param in parameters)
        {
            // Matching is on the generic definition's name, such as IAsyncStreamReader`1, rather
            // than on the type itself.
            var paramType = param.ParameterType;

            // gRPC wraps streaming parameters as IAsyncStreamReader<T> for requests and IServerStreamWriter<T> for responses
            if (paramType.IsGenericType &&
                paramType.GetGenericTypeDefinition().Name.Contains("IAsyncStreamReader"))
            {
                hasRequestStreamParam = true;
            }

            if (paramType.IsGenericType &&
                paramType.GetGenericTypeDefinition().Name.Contains("IServerStreamWriter"))
            {
                hasResponseStreamParam = true;
            }
        }

        // Determine method type based on streaming presence
        // This is more reliable than checking return types since gRPC uses Task for all service methods
        if (hasRequestStreamParam && hasResponseStreamParam)
            return MethodType.DuplexStreaming;

        // The case with both wrappers returned duplex above, so here only a request stream is
        // present, as in a handler taking (IAsyncStreamReader<T>, ServerCallContext).
        if (hasRequestStreamParam)
            return MethodType.ClientStreaming;

        if (hasResponseStreamParam)
            return MethodType.ServerStreaming;

        // Parameters with no stream wrapper, for example (HelloRequest, ServerCallContext), give
        // Unary.
        return MethodType.Unary;
    }
}
