using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// How an endpoint is guarded; the server picks the invoker that runs the action from it.
/// </summary>
public interface IEndpointInvocation
{
}

/// <summary>
/// Anyone may call the endpoint, signed in or not.
/// </summary>
public class AnonymousEndpointInvocation : IEndpointInvocation
{
}

/// <summary>
/// Only a signed-in user may call the endpoint.
/// </summary>
public class SecuredEndpointInvocation : IEndpointInvocation
{
}

/// <summary>
/// Only a user with the ConfigureServer permission may call the endpoint.
/// </summary>
public class SecuredWithConfigureServerPermissionEndpointInvocation : IEndpointInvocation
{
}

/// <summary>
/// Anyone may call the endpoint while the extension whose settings TConfigurationStore keeps is
/// enabled.
/// </summary>
public class AnonymousWhenEnabledEndpointInvocation<TConfigurationStore> : IEndpointInvocation
    where TConfigurationStore : IExtensionConfigurationStore
{
}

/// <summary>
/// A signed-in user may call the endpoint while the extension whose settings TConfigurationStore
/// keeps is enabled.
/// </summary>
public class SecuredWhenEnabledEndpointInvocation<TConfigurationStore> : IEndpointInvocation
    where TConfigurationStore : IExtensionConfigurationStore
{
}
