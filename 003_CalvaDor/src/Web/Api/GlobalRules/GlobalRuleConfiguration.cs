/*
 * Registers each rule type in GlobalRules as a single Autofac instance and hooks those rules into
 * Nancy's before-request and after-request pipelines. RegisterRules must run on the container
 * builder before AddGlobalRulesToPipelines is used, because each pipeline hook resolves its rule
 * from the lifetime scope on every request. A rule implementing both interfaces is added to both
 * pipelines.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Nancy.Bootstrapper;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.GlobalRules
{
    static class GlobalRuleConfiguration
    {
        // All global rules should be registered in this collection
        static readonly Type[] GlobalRules = { typeof(MaintenanceModeRule) };

        public static void RegisterRules (ContainerBuilder builder)
        {
            foreach (var ruleType in GlobalRules)
            {
                builder.RegisterType(ruleType).AsSelf().SingleInstance();
            }
        }

        public static void AddGlobalRulesToPipelines(ILifetimeScope lifetimeScope, IPipelines pipelines)
        {
            AddGlobalRulesToPipelines(lifetimeScope, pipelines, GlobalRules);
        }

        static void AddGlobalRulesToPipelines(ILifetimeScope lifetimeScope, IPipelines pipelines, IEnumerable<Type> rules) {
            foreach (var ruleType in rules) {
                var typeForClosure = ruleType;
                // Rules are appended in array order. A type implementing neither interface is
                // registered but never runs.
                if (typeof(IPipelineBeforeRule).IsAssignableFrom(ruleType)) {
                    pipelines.BeforeRequest.AddItemToEndOfPipeline((x, y) =>
                        ((IPipelineBeforeRule)lifetimeScope.Resolve(typeForClosure)).BeforeAsync(x, y));
                }

                if (typeof(IPipelineAfterRule).IsAssignableFrom(ruleType)) {
                    pipelines.AfterRequest.AddItemToEndOfPipeline((x, y) =>
                        ((IPipelineAfterRule)lifetimeScope.Resolve(typeForClosure)).AfterAsync(x, y));
                }
            }
        }
    }
}
