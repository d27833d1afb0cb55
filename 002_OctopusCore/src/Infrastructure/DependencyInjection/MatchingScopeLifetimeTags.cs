/*
 * Tag names for matching Autofac lifetime scopes: web requests, tasks and jobs.
 */
using Autofac;

namespace Octopus.Core.Infrastructure.DependencyInjection;

public static class MatchingScopeLifetimeTags
{
    public static readonly string OctopusRequestScope = "Octopus_Web_Request_Scope";
    public static readonly string OctopusTaskScope = "Octopus_Task_Scope";
    public static readonly string OctopusJobScope = "Octopus_Job_Scope";
}
