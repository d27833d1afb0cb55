/*
 * Marks an action method so that MVC builds a LogoCacheResourceFilter closed over the given
 * resource type. CreateInstance passes the permission mode, relational store, attachment store and
 * clock to that filter's constructor by reflection, so the argument order must match the
 * constructor exactly.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace CalvaDor.Caching.Logo
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class LogoCacheEnabledAttribute : Attribute, IFilterFactory, IAllowEndpointsToReturn304NotModified
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogoCacheEnabledAttribute "/> class.
        /// </summary>
        /// <param name="resourceType">The resource type.</param>
        /// <param name="permissions">The permissions required to access the cached result.</param>
        public LogoCacheEnabledAttribute(Type resourceType, LogoCachingPermissions permissions = LogoCachingPermissions.Current)
        {
            ResourceType = resourceType;
            Permissions = permissions;
        }
        
        public Type ResourceType { get; }

        public LogoCachingPermissions Permissions { get; }

        /// <summary>
        /// False makes MVC call CreateInstance again instead of caching one filter, so services
        /// come from the current service provider.
        /// </summary>
        public bool IsReusable => false;

        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
        {
            return (IFilterMetadata)Activator.CreateInstance(typeof(LogoCacheResourceFilter<>).MakeGenericType(ResourceType),
                Permissions,
                serviceProvider.GetRequiredService<Lazy<Octopus.Core.RelationalStorage.IOctopusRelationalStore>>(),
                serviceProvider.GetRequiredService<Octopus.Core.Model.Artifacts.IAttachmentStore>(),
                serviceProvider.GetRequiredService<Octopus.Time.IClock>());
        }
    }
}
