/*
 * Builds, caches and validates the table that pairs each API resource type with the domain model
 * type it converts to and from, along with the per-pair hooks that copy fields the automatic
 * mapping skips. The table is built lazily on first read. The built-in pairs come first, then each
 * contributor adds its own through a small adapter that feeds the same builder list. Every
 * registration goes through Map, which lets a later pair reuse a builder from an earlier pair that
 * named it with IncludeSubType, so a base pair must be registered before its subtype pairs. The
 * finished builders are then grouped by resource type for TryGetMappingsFor, and ValidateMappings
 * rejects writable resource properties whose model property cannot be written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Helpers;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Logging;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Spaces;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using CalvaDor.Extensibility.Extensions.Mappings;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// The registry consulted to convert a resource type. Nothing is configured until the lookup is
    /// first read, so building this object does not run any mapping code or any contributor.
    /// </summary>
    public class ResourceMappings : IResourceMappings
    {
        /// <summary>
        /// Extension points that run after the built-in mappings. Each one receives its own
        /// adapter, but every adapter writes into the same builder list, so a contributor can
        /// extend pairs declared below or by an earlier contributor.
        /// </summary>
        readonly IEnumerable<IContributeMappings> contributors;
        /// <summary>
        /// Read only by the user-role enrichment below, to list which scopes each space permission
        /// can be restricted to.
        /// </summary>
        readonly IPermissionScopes permissionScopes;
        /// <summary>
        /// Maps each resource type to its built mappings. The value is a list because more than one
        /// registration can name the same resource type, for example a contributor mapping an
        /// existing resource to another model.
        /// </summary>
        readonly Lazy<IDictionary<Type, List<IResourceMapping>>> mappingsLookup;

        public ResourceMappings(IEnumerable<IContributeMappings> contributors, IPermissionScopes permissionScopes)
        {
            this.contributors = contributors;
            this.permissionScopes = permissionScopes;

            // Lazy<T> built from a delegate is thread-safe by default, so LoadMappings runs once
            // even under concurrent first calls. If it throws, for example from the
            // multiple-inheritance check in InheritOrCreateBuilder, the exception is cached and
            // surfaces again on every later read.
            mappingsLookup = new Lazy<IDictionary<Type, List<IResourceMapping>>>(LoadMappings);
        }

        /// <summary>
        /// Reading Value forces the whole table to be built. Every error from every mapping is
        /// collected before anything is thrown, so one failure reports all the misconfigured
        /// properties together. With no errors the method returns without effect.
        /// </summary>
        public void ValidateMappings()
        {
            // The first SelectMany flattens the per-type lists. The second expands each built
            // mapping into the messages for its own property mappings.
            var errors = mappingsLookup.Value.Values
                .SelectMany(m => m)
                .SelectMany(m => GetMappingErrors(m.Mappings, m.ResourceType, m.ModelType))
                .ToList();

            if (errors.Count > 0)
            {
                // The message is the header line followed by one line per error. Two bad
                // properties give three lines in total.
                throw new Exception("Invalid mapping configuration: " + Environment.NewLine + string.Join(Environment.NewLine, errors));
            }
        }

        /// <summary>
        /// A lazy iterator that yields one message per offending property. A property counts as
        /// writable if it may be written on create or at any time, and read-only properties are not
        /// checked at all, so they cannot produce an error.
        /// </summary>
        IEnumerable<string> GetMappingErrors(IEnumerable<PropertyMapping> mappings, Type resourceType, Type modelType)
        {
            foreach (var mapping in mappings)
            {
                if (mapping.IsWriteableOnCreate || mapping.IsWriteable)
                {
                    if (!mapping.CanWriteModel)
                    {
                        yield return $"Invalid mapping: property {mapping.Name} on resource {resourceType.Name} allows writes, but the same property on model {modelType.Name} is has no public setter.";
                    }
                }
            }
        }

        /// <summary>
        /// This is an exact match on the resource type key, with no walk up to base classes. On a
        /// miss it returns false and mappings is null, because TryGetValue leaves the out variable
        /// at its default.
        /// </summary>
        public bool TryGetMappingsFor(Type resourceType, out IEnumerable<IResourceMapping> mappings)
        {
            List<IResourceMapping> foundMappings;
            // The table is built on first use, so the first caller pays the build cost and sees
            // any exception thrown while building.
            var result = mappingsLookup.Value.TryGetValue(resourceType, out foundMappings);
            mappings = foundMappings;
            return result;
        }

        /// <summary>
        /// Every builder from BuildMappings is turned into its final mapping, and the results are
        /// grouped by resource type. Within each list, mappings keep the order in which they were
        /// registered.
        /// </summary>
        IDictionary<Type, List<IResourceMapping>> LoadMappings()
        {
            var resourceMappings = new Dictionary<Type, List<IResourceMapping>>();

            // The Select is lazy, so Build runs inside the loop below. By then BuildMappings has
            // already returned a complete list that includes every contributor's additions.
            var mappings = BuildMappings().Select(builder => builder.Build());

            foreach (var mapping in mappings)
            {
                // The first mapping seen for a resource type creates its list. Later mappings with
                // the same resource type are appended behind it, and TryGetMappingsFor returns
                // them in that order.
                if (!resourceMappings.ContainsKey(mapping.ResourceType))
                {
                    resourceMappings[mapping.ResourceType] = new List<IResourceMapping>();
                }

                resourceMappings[mapping.ResourceType].Add(mapping);
            }

            return resourceMappings;
        }

        /// <summary>
        /// Order matters here. The built-in builders are created first, then contributors run in
        /// the order they are enumerated, each adding to the same list through Map, so a
        /// contributor's subtype pair can inherit from a built-in base pair.
        /// </summary>
        IEnumerable<IResourceMappingBuilder> BuildMappings()
        {

            var baseMappings = CreateBaseMappings();

            // Each contributor gets a fresh adapter, but all adapters share baseMappings and this
            // instance's Map method.
            contributors
                .ForEach(c => c.BuildMappings(new PluginResourceMappingsBuilder(this, baseMappings)));

            // Copies the list. The caller therefore works on a snapshot that no later Map call can
            // change.
            return baseMappings.ToList();
        }

        /// <summary>
        /// Registers every built-in pair. Each Map call appends a builder and returns it for
        /// further configuration. DoNotMap keeps a model property out of the automatic copy so that
        /// an EnrichModel or EnrichResource hook can convert it by hand. EnrichModel hooks write
        /// incoming resource data into the model, and EnrichResource hooks fill the outgoing
        /// resource, usually with its Links.
        /// </summary>
        List<IResourceMappingBuilder> CreateBaseMappings()
        {
            var resourceMappingBuilders = new List<IResourceMappingBuilder>();

            #region Artifact

            // Besides the self link, an artifact exposes a Content link that is resolved from the
            // same artifact id.
            Map<Core.Resources.ArtifactResource, Core.Model.ServerTasks.Artifact>(resourceMappingBuilders)
                .EnrichResource((artifact, resource, routes) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Artifacts.Get, new { id = artifact.Id }))
                        .Add("Content", UrlTemplate.Resolve(routes.Api.Artifacts.GetContent, new { id = artifact.Id }));
                });


            #endregion

            #region ActionTemplates

            // DefaultValue needs an explicit conversion in both directions, so the automatic copy
            // skips it. ToModel receives the model's current value as well as the incoming
            // resource value.
            Map<Core.Resources.ActionTemplateParameterResource, Core.Model.Projects.ActionTemplateParameter>(resourceMappingBuilders)
                .DoNotMap(model => model.DefaultValue)
                .EnrichResource((template, resource) => resource.DefaultValue = PropertyValueMapping.ToResource(template.DefaultValue))
                .EnrichModel((template, resource) =>
                {
                    // A parameter that arrives without an Id gets a new GUID string. This Id is
                    // what ActionTemplateParameterMapper matches on during later updates, so a
                    // parameter that keeps its Id is updated in place rather than recreated.
                    template.Id = resource.Id ?? Guid.NewGuid().ToString();
                    template.DefaultValue = PropertyValueMapping.ToModel(template.DefaultValue, resource.DefaultValue);
                });

            // On the way in, packages, parameters and properties are replaced inside the
            // template's existing collections rather than by assigning new ones. Because of
            // IncludeSubType at the end, ActionTemplateVersion models are also converted through
            // this same pair.
            Map<Core.Resources.ActionTemplateResource, Core.Model.Projects.ActionTemplate>(resourceMappingBuilders)
                .EnrichModel((template, resource, ctx, mapper) =>
                {
                    var oldPackages = template.Packages;
                    var oldParameters = template.Parameters;
                    var oldProperties = template.Properties;
                    // If the client sends no packages, an empty array is used, so ReplaceAll
                    // clears the list instead of failing on null.
                    oldPackages.ReplaceAll(resource.Packages ?? new Core.Resources.PackageReference[0]);
                    // ToList runs the lazy merge to completion before ReplaceAll changes
                    // oldParameters. Without it, the merge would still be reading a list that is
                    // being rewritten underneath it.
                    oldParameters.ReplaceAll(ActionTemplateParameterMapper(oldParameters, resource.Parameters, mapper).ToList());
                    // For the same reason, ToArray materialises the merged properties before
                    // oldProperties is cleared and refilled.
                    var properties = PropertyValueMapping.WriteProperties(resource.Properties, oldProperties).ToArray();
                    oldProperties.ReplaceAll(properties);
                })
                .EnrichResource((template, resource, ctx, mapper, routes) =>
                {
                    // The Logo link depends on whether the model is a versioned template (see
                    // GetActionTemplateLogoUrl). Every other link is keyed on the template id.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ActionTemplates.Get, new { id = template.Id }))
                        .Add("Usage", UrlTemplate.Resolve(routes.Api.ActionTemplates.Usage, new { id = template.Id }))
                        .Add("Logo", GetActionTemplateLogoUrl(template, routes.Api.ActionTemplates))
                        .Add("ActionsUpdate", UrlTemplate.Resolve(routes.Api.ActionTemplates.ActionsUpdate, new { id = template.Id }))
                        .Add("Versions", UrlTemplate.ResolvePartial(routes.Api.ActionTemplates.Versions, new { id = template.Id }));

                    // The outgoing package list is a new collection built from the model's
                    // packages.
                    resource.Packages = new Core.Resources.PackageReferenceCollection(template.Packages);
                    resource.Properties.AddRange(ReadProperties(template.Properties));
                    // Each parameter is converted through the mapper, so the
                    // ActionTemplateParameter pair above, with its DefaultValue conversion, shapes
                    // every outgoing parameter.
                    resource.Parameters.AddRange(template.Parameters.Select(p => mapper.ConvertTo<Core.Resources.ActionTemplateParameterResource>(p)));
                })
                .IncludeSubType<Core.Resources.ActionTemplateResource, Core.Model.Projects.ActionTemplateVersion>();

            #endregion

            #region ApiKeys

            // The key template is resolved with both the key id and the owning user id.
            Map<Core.Resources.ApiKeyResource, Core.Model.Users.ApiKey>(resourceMappingBuilders)
                .EnrichResource((apiKey, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ApiKeys.Template, new {id = apiKey.Id, userId = apiKey.UserId})));

            #endregion

            #region ScopedUserRoles

            // A scoped user role only gets a self link. All its other fields come from the
            // automatic copy.
            Map<Core.Resources.ScopedUserRoleResource, Core.Model.Users.ScopedUserRole>(resourceMappingBuilders)
                .EnrichResource((scopedUserRole, resource, ctx, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ScopedUserRoles.Get, new
                    {
                        id = scopedUserRole.Id
                    })));

            #endregion

            #region Teams

            // The ScopedUserRoles link is built by a plain string replacement of {id}, so any
            // other placeholder in that route text stays as it is.
            Map<Core.Resources.TeamResource, Core.Model.Users.Team>(resourceMappingBuilders)
                .EnrichResource((team, resource, ctx, routes) => resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Teams.Get, new
                {
                    id = team.Id
                })).Add("ScopedUserRoles", routes.Api.Teams.GetScopedUserRoles.Replace("{id}", team.Id)));

            #endregion

            #region UserRoles

            Map<Core.Resources.UserRoleResource, Core.Model.Users.UserRole>(resourceMappingBuilders)
                .EnrichResource((userRole, resource, routes) =>
                {
                    // Each granted space permission is described together with its level. If
                    // permissionScopes reports any scope relationships, they are appended in
                    // brackets, for example a description D with scopes S1 and S2 becomes "D
                    // (restrictable to S1, S2)". The result is sorted with the default string
                    // comparer.
                    resource.SpacePermissionDescriptions =
                        userRole.GrantedSpacePermissions.Select(p => new
                            {
                                Description = Core.Security.Permissions.PermissionInfo.GetDescriptionWithLevel(p),
                                Restrictions = permissionScopes.GetScopeRelationshipsFor(p)
                            })
                            .Select(p => p.Restrictions.Any() ? $"{p.Description} (restrictable to {string.Join(", ", p.Restrictions)})" : p.Description)
                            .OrderBy(d => d)
                            .ToList();

                    // System permissions use the same description helper, with an extra true
                    // argument and no restriction suffix, and are sorted the same way.
                    resource.SystemPermissionDescriptions =
                        userRole.GrantedSystemPermissions.Select(p => Core.Security.Permissions.PermissionInfo.GetDescriptionWithLevel(p, true))
                            .OrderBy(d => d)
                            .ToList();

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.UserRoles.Get, new
                    {
                        id = userRole.Id
                    }));
                });

            #endregion

            #region Invitations

            // The Register link points at a web route rather than an API route, and is keyed on
            // the invitation code instead of the invitation id.
            Map<Core.Resources.InvitationResource, Core.Model.Users.Invitation>(resourceMappingBuilders)
                .EnrichResource((invitation, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Users.GetInvitation, new
                        {
                            id = invitation.Id
                        }))
                        .Add("Register", UrlTemplate.Resolve(routes.Web.Users.Register, new { invitationCode = invitation.InvitationCode })));

            #endregion

            #region Interruptions

            // Only the enricher type is named here. It fills the outgoing resource instead of an
            // inline hook.
            Map<Core.Resources.InterruptionResource, Core.Model.ServerTasks.Interruption>(resourceMappingBuilders)
                .EnrichResource<InterruptionResourceEnricher>();

            #endregion

            #region Dashboard
            // The model stores tenant tags as tag ids, while the resource carries canonical tag
            // names. ctx.CanonicalTagNameMapper converts between the two, and the automatic copy
            // is switched off for the field.
            Map<Core.Resources.DashboardConfigurationResource, Core.Model.Dashboards.DashboardConfiguration>(resourceMappingBuilders)
                .DoNotMap(config => config.IncludedTenantTags)
                .EnrichModel((config, resource, ctx) =>
                {
                    // Clearing first makes the incoming list a full replacement, so a tag the
                    // client drops is removed from the model.
                    config.IncludedTenantTags.Clear();
                    config.IncludedTenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.IncludedTenantTags));
                })
                .EnrichResource((config, resource, ctx, routes) =>
                {
                    resource.IncludedTenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(config.IncludedTenantTags));
                });
            #endregion

            #region Deployments

            // Each link is resolved from the deployment's own foreign ids: release, environment,
            // project, task and deployment process.
            Map<Core.Resources.DeploymentResource, Core.Model.Projects.Deployment>(resourceMappingBuilders)
                .EnrichResource((deployment, resource, routes) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Deployments.Get, new
                    {
                        id = deployment.Id
                    }))
                    .Add("Release", UrlTemplate.Resolve(routes.Api.Releases.Get, new
                    {
                        id = deployment.ReleaseId
                    }))
                    .Add("Environment", UrlTemplate.Resolve(routes.Api.Environments.Get, new
                    {
                        id = deployment.EnvironmentId
                    }))
                    .Add("Project", UrlTemplate.Resolve(routes.Api.Projects.Get, new
                    {
                        id = deployment.ProjectId
                    }))
                    .Add("Task", UrlTemplate.Resolve(routes.Api.Tasks.Get, new
                    {
                        id = deployment.TaskId
                    }))
                    .Add("Web", UrlTemplate.Resolve(routes.Web.Deployments.Show, new
                    {
                        id = deployment.Id
                    }))
                    .Add("Artifacts", UrlTemplate.Resolve(routes.Api.Artifacts.Index, new { regarding = deployment.Id }))
                    .Add("Interruptions", UrlTemplate.Resolve(routes.Api.Interruptions.Index, new { regarding = deployment.Id }))
                    .Add("DeploymentProcess", UrlTemplate.Resolve(routes.Api.DeploymentProcesses.Get, new { id = deployment.DeploymentProcessId }));

                    // The Variables link is added only when a manifest variable set id is present.
                    // A null or empty id leaves the link out.
                    if (!string.IsNullOrEmpty(deployment.ManifestVariableSetId))
                    {
                        resource.Links.Add("Variables", UrlTemplate.Resolve(routes.Api.Variables.Get, new { id = deployment.ManifestVariableSetId }));
                    }
                });

            #endregion

            #region Environments

            // The Machines link is built by plain replacement of {id}. The
            // SinglyScopedVariableDetails link is resolved through the template.
            Map<Core.Resources.EnvironmentResource, Core.Model.Environments.DeploymentEnvironment>(resourceMappingBuilders)
                .EnrichResource((environment, resource, routes) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Environments.Get, new { id = environment.Id }))
                        .Add("Machines", routes.Api.Environments.GetMachines.Replace("{id}", environment.Id))
                        .Add("SinglyScopedVariableDetails", UrlTemplate.Resolve(routes.Api.Environments.GetSinglyScopedVariableDetails, new { id = environment.Id }));
                });

            #endregion

            #region WorkerPools

            // The Workers link uses the pool's machines route, filled by plain {id} replacement.
            Map<Core.Resources.WorkerPoolResource, Core.Model.WorkerPools.WorkerPool>(resourceMappingBuilders)
                .EnrichResource((pool, resource, routes) => resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.WorkerPools.Get, new
                {
                    id = pool.Id
                })).Add("Workers", routes.Api.WorkerPools.GetMachines.Replace("{id}", pool.Id)));
            #endregion

            #region Events

            // HtmlEncode is passed in as the encoder, so event text is escaped before it is placed
            // into MessageHtml.
            Map<Core.Resources.EventResource, Core.Model.Events.Event>(resourceMappingBuilders)
                .EnrichResource((ev, resource, routes) =>
                {
                    resource.MessageHtml = ev.ToHtml(HttpUtility.HtmlEncode);
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Events.Get, new
                    {
                        id = ev.Id
                    }));
                });


            // No hooks are attached, so the document type resource gets only what the automatic
            // copy provides.
            Map<Core.Resources.DocumentTypeResource, Core.Model.Events.DocumentTypeDocument>(resourceMappingBuilders);

            #endregion

            #region Feature Configurations

            // The signature algorithm name is read from the parsed X509 certificate each time this
            // configuration is mapped out, rather than being stored on the model.
            Map<Core.Model.CertificateConfigurationResource, Core.Model.Configuration.CertificateConfiguration>(resourceMappingBuilders)
                .EnrichResource((cert, resource, routes) =>
                {
                    resource.SignatureAlgorithm = cert.AsX509Certificate().SignatureAlgorithm.FriendlyName;

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.CertificateConfiguration.Get, new
                    {
                        id = cert.Id
                    })).Add("PublicCer", UrlTemplate.Resolve(routes.Api.CertificateConfiguration.PublicCer, new
                    {
                        id = cert.Id
                    }));
                });
            #endregion

            #region Feeds

            // Each IncludeSubType names a concrete feed pair handled by this base builder. The
            // separate Map calls further down for those pairs find this builder through
            // InheritOrCreateBuilder and are created from it, so they start from these link rules.
            // One included pair has no separate Map call below and relies on this builder alone.
            Map<Core.Resources.FeedResource, Core.Model.Feed.Feed>(resourceMappingBuilders)
                .IncludeSubType<Core.Resources.NuGetFeedResource, Core.Model.NuGet.NuGetFeed>()
                .IncludeSubType<Core.Resources.DockerFeedResource, Core.Model.Docker.DockerFeed>()
                .IncludeSubType<Core.Resources.AwsElasticContainerRegistryFeedResource, AwsElasticContainerRegistryFeed>()
                .IncludeSubType<Core.Resources.GitHubFeedResource, Core.Model.GitHub.GitHubFeed>()
                .IncludeSubType<Core.Resources.HelmFeedResource, Core.Model.Helm.HelmFeed>()
                .IncludeSubType<Core.Resources.MavenFeedResource, Core.Model.Maven.MavenFeed>()
                .IncludeSubType<Core.Resources.OctopusProjectFeedResource, Core.Model.Feed.OctopusProjectFeed>()
                .IncludeSubType<Core.Resources.BuiltInFeedResource, Core.Model.Feed.BuiltInFeed>()
                .EnrichResource((feed, resource, routes) =>
                {
                    // Most of the template links are built by plain {id} replacement, which leaves
                    // any remaining placeholders for the client to fill. Packages, by contrast, is
                    // fully resolved through UrlTemplate.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Feeds.Get, new
                    {
                        id = feed.Id
                    }))
                    .Add("SearchPackagesTemplate", routes.Api.Feeds.SearchPackages.Replace("{id}", feed.Id))
                    .Add("SearchPackageVersionsTemplate", routes.Api.Feeds.SearchPackageVersions.Replace("{id}", feed.Id))
                    .Add("BuiltInStatus", routes.Api.Feeds.BuiltInStatus.Replace("{id}", feed.Id))
                    .Add("Packages", UrlTemplate.Resolve(routes.Api.Feeds.Search, new { id = feed.Id }))
                    .Add("SearchTemplate", routes.Api.Feeds.Search.Replace("{id}", feed.Id))
                    .Add("VersionsTemplate", routes.Api.Feeds.Versions.Replace("{id}", feed.Id))
                    .Add("NotesTemplate", routes.Api.Feeds.Notes.Replace("{id}", feed.Id));

                    // Only a feed whose FeedType is BuiltIn gets the two push links. Both are
                    // route constants that carry no feed id.
                    if (feed.FeedType == Core.Packages.FeedType.BuiltIn)
                    {
                        resource.Links.Add("NuGetPush", routes.Api.BuiltInFeed.Push)
                        .Add("ApiPush", routes.Api.Packages.Upload);
                    }
                });

            // These registrations must stay below the FeedResource mapping. Moved above it,
            // InheritOrCreateBuilder would find no including builder and create plain ones without
            // the feed links.
            Map<Core.Resources.NuGetFeedResource, Core.Model.NuGet.NuGetFeed>(resourceMappingBuilders);
            Map<Core.Resources.AwsElasticContainerRegistryFeedResource, AwsElasticContainerRegistryFeed>(resourceMappingBuilders);
            Map<Core.Resources.DockerFeedResource, Core.Model.Docker.DockerFeed>(resourceMappingBuilders);
            Map<Core.Resources.HelmFeedResource, Core.Model.Helm.HelmFeed>(resourceMappingBuilders);
            Map<Core.Resources.GitHubFeedResource, Core.Model.GitHub.GitHubFeed>(resourceMappingBuilders);
            Map<Core.Resources.MavenFeedResource, Core.Model.Maven.MavenFeed>(resourceMappingBuilders);
            Map<Core.Resources.BuiltInFeedResource, Core.Model.Feed.BuiltInFeed>(resourceMappingBuilders);

            #endregion

            #region Machines

            // Tenant tags are excluded here too and converted between ids and canonical names in
            // the hooks below.
            Map<Core.Resources.DeploymentTargetResource, Core.Model.Machines.DeploymentTargets.DeploymentTarget>(resourceMappingBuilders)
            //Do not process the endpoint, because it is mapped separately to have polymorphic behavior
                .DoNotMap(m => m.Endpoint)
                .DoNotMap(m => m.TenantTags)
                .EnrichModel((machine, resource, ctx) =>
                {
                    // Roles are replaced inside the machine's existing collection.
                    machine.Roles.ReplaceAll(resource.Roles);
                    machine.TenantTags.Clear();
                    machine.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                })
                .EnrichResource((machine, resource, ctx, routes) =>
                {
                    // MachineResourceMapper fills health, status and endpoint data, which
                    // deployment targets and workers share. Deployment targets get no Links from
                    // this pair.
                    MachineResourceMapper(resource, machine);
                    resource.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(machine.TenantTags));
                });

            // Worker endpoints are excluded for the same reason as on targets. The model hook is
            // left empty.
            Map<Core.Resources.WorkerResource, Core.Model.Machines.Workers.Worker>(resourceMappingBuilders)
                //Do not process the endpoint, because it is mapped separately to have polymorphic behavior
                .DoNotMap(m => m.Endpoint)
                .EnrichModel((machine, resource, ctx) => {
                    // do nothing...
                })
                .EnrichResource((machine, resource, ctx, routes) =>
                {
                    MachineResourceMapper(resource, machine);
                    // A worker links to its own record and its Connection route, both keyed on the
                    // machine id.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Workers.Get, new { id = machine.Id })).Add("Connection", UrlTemplate.Resolve(routes.Api.Workers.GetConnection, new { id = machine.Id }));
                });
            #endregion

            #region Machine Endpoints

            // These endpoint pairs carry no hooks. Every field goes through the automatic copy.
            Map<Core.Resources.Endpoints.ServiceFabricEndpointResource, Core.Model.Machines.Endpoints.AzureServiceFabricClusterEndpoint>(resourceMappingBuilders);
            Map<Core.Resources.Endpoints.CloudServiceEndpointResource, Core.Model.Machines.Endpoints.AzureCloudServiceEndpoint>(resourceMappingBuilders);
            Map<Core.Resources.Endpoints.SshEndpointResource, Core.Model.Machines.Endpoints.SshEndpoint>(resourceMappingBuilders);
            // Destination is excluded from the automatic copy and derived in three cases. A null
            // destination with an empty DropFolderPath gives a null Destination. A null
            // destination with a path gives a FolderPath destination for that path, so a resource
            // with only DropFolderPath "/drops" becomes FolderPath "/drops". A non-null
            // destination copies its own type and path.
            Map<OfflineDropEndpointResource, Core.Model.Machines.Endpoints.OfflineDropEndpoint>(resourceMappingBuilders)
                .DoNotMap(m => m.Destination)
                .EnrichModel((endpoint, resource) =>
                {
                    var destinationResource = resource.Destination;
                    endpoint.Destination = destinationResource == null
                        ? String.IsNullOrEmpty(resource.DropFolderPath)
                            ? null
                            : new Core.Model.Machines.Endpoints.OfflineDropDestination
                            {
                                DestinationType = OfflineDropDestinationType.FolderPath,
                                DropFolderPath = resource.DropFolderPath
                            }
                        : new Core.Model.Machines.Endpoints.OfflineDropDestination
                        {
                            DestinationType = destinationResource.DestinationType,
                            DropFolderPath = destinationResource.DropFolderPath,
                        };
                });
            Map<Core.Resources.Endpoints.CloudRegionEndpointResource, Core.Model.Machines.Endpoints.CloudRegionEndpoint>(resourceMappingBuilders);
            // The null-conditional and ?? mean a resource without version details stores
            // UpgradeLocked as false.
            Map<Core.Resources.Endpoints.PollingTentacleEndpointResource, Core.Model.Machines.Endpoints.PollingTentacleEndpoint>(resourceMappingBuilders)
                .EnrichModel((endpoint, resource) =>
                {
                    endpoint.UpgradeLocked = resource.TentacleVersionDetails?.UpgradeLocked ?? false;
                });
            // The same UpgradeLocked rule applies here: missing version details mean false.
            Map<Core.Resources.Endpoints.ListeningTentacleEndpointResource, Core.Model.Machines.Endpoints.ListeningTentacleEndpoint>(resourceMappingBuilders)
                .EnrichModel((endpoint, resource) =>
                {
                    endpoint.UpgradeLocked = resource.TentacleVersionDetails?.UpgradeLocked ?? false;
                });
            Map<Core.Resources.Endpoints.AzureWebAppEndpointResource, Core.Model.Machines.Endpoints.AzureWebAppEndpoint>(resourceMappingBuilders);
            // Authentication is excluded and rebuilt from the runtime type of the incoming
            // resource. A type that none of the four cases matches, including null, assigns
            // nothing, so the endpoint keeps whatever Authentication it already had.
            Map<Core.Resources.Endpoints.KubernetesEndpointResource, Core.Model.Machines.Endpoints.KubernetesEndpoint>(resourceMappingBuilders)
                .DoNotMap(k => k.Authentication)
                .EnrichModel((endpoint, resource, ctx, mapper) =>
                {
                    switch (resource.Authentication)
                    {
                        // Each case creates a new model object and copies only the fields listed,
                        // so no other resource data reaches the model.
                        case Core.Resources.Endpoints.KubernetesAwsAuthenticationResource awsAccountResource:
                            endpoint.Authentication = new Core.Model.Machines.Endpoints.KubernetesAwsAuthentication
                            {
                                AccountId = awsAccountResource.AccountId,
                                ClusterName = awsAccountResource.ClusterName
                            };
                            break;
                        // The Azure case is the only one that also copies a resource group.
                        case Octopus.Core.Resources.Endpoints.KubernetesAzureAuthenticationResource azureAccountResource:
                            endpoint.Authentication = new Core.Model.Machines.Endpoints.KubernetesAzureAuthentication
                            {
                                AccountId = azureAccountResource.AccountId,
                                ClusterName = azureAccountResource.ClusterName,
                                ClusterResourceGroup = azureAccountResource.ClusterResourceGroup
                            };
                            break;
                        case Core.Resources.Endpoints.KubernetesCertificateAuthenticationResource certAccountResource:
                            endpoint.Authentication = new Core.Model.Machines.Endpoints.KubernetesCertificateAuthentication
                            {
                                ClientCertificate = certAccountResource.ClientCertificate
                            };
                            break;
                        case Core.Resources.Endpoints.KubernetesStandardAccountAuthenticationResource standardAccountResource:
                            endpoint.Authentication = new Core.Model.Machines.Endpoints.KubernetesStandardAccountAuthentication
                            {
                                AccountId = standardAccountResource.AccountId
                            };
                            break;
                    }
                });
            #endregion

            #region Projects

            // Four properties that need hand conversion are excluded. Of these, Templates and
            // AutoDeployReleaseOverrides are written on the way in, and the versioning and
            // release-creation strategies are only produced on the way out.
            Map<Core.Resources.ProjectResource, Core.Model.Projects.Project>(resourceMappingBuilders)
                .DoNotMap(p => p.VersioningStrategy)
                .DoNotMap(p => p.ReleaseCreationStrategy)
                .DoNotMap(s => s.Templates)
                .DoNotMap(p => p.AutoDeployReleaseOverrides)
                .EnrichModel((project, resource, ctx, mapper) =>
                {
                    // Templates are merged by Id through ActionTemplateParameterMapper. ToList
                    // finishes reading project.Templates before ReplaceAll rewrites it.
                    project.Templates.ReplaceAll(ActionTemplateParameterMapper(project.Templates, resource.Templates, mapper).ToList());

                    // The overrides are rebuilt in full from the resource, one model override per
                    // resource entry, copying the environment, tenant and release ids.
                    project.AutoDeployReleaseOverrides.Clear();
                    project.AutoDeployReleaseOverrides
                        .AddRange(
                            resource.AutoDeployReleaseOverrides
                                .Select(r => new Core.Model.Projects.AutoDeployReleaseOverride(r.EnvironmentId, r.TenantId, r.ReleaseId)));
                })
                .EnrichResource((project, resource, ctx, mapper, routes) =>
                {
                    // The donor package is exposed both as its raw deployment action id, under a
                    // Legacy name, and as names resolved through
                    // ctx.DeploymentActionPackageNameMapper. Both are null when no donor package
                    // is set.
                    var donorPackage = project.VersioningStrategy.DonorPackage;
                    resource.VersioningStrategy = new Core.Resources.VersioningStrategyResource
                    {
                        LegacyDonorPackageStepId = donorPackage?.DeploymentActionId,
                        DonorPackage = donorPackage != null
                            ? ctx.DeploymentActionPackageNameMapper.MapToNames(project.Id, donorPackage)
                            : null,
                        Template = project.VersioningStrategy.Template
                    };

                    // The release creation strategy itself may be null. In that case the package,
                    // its legacy id and ChannelId all come out null, while the resource still gets
                    // an empty strategy object.
                    var releaseCreationPackage = project.ReleaseCreationStrategy?.ReleaseCreationPackage;
                    resource.ReleaseCreationStrategy = new Core.Resources.ReleaseCreationStrategyResource
                    {
                        LegacyReleaseCreationPackageStepId = releaseCreationPackage?.DeploymentActionId,
                        ReleaseCreationPackage = releaseCreationPackage != null
                            ? ctx.DeploymentActionPackageNameMapper.MapToNames(project.Id, releaseCreationPackage)
                            : null,
                        ChannelId = project.ReleaseCreationStrategy?.ChannelId,
                    };

                    // Templates go out through the mapper, so the ActionTemplateParameter pair
                    // shapes each one.
                    resource.Templates.AddRange(project.Templates.Select(p => mapper.ConvertTo<Core.Resources.ActionTemplateParameterResource>(p)));

                    resource.AutoDeployReleaseOverrides
                        .AddRange(
                            project.AutoDeployReleaseOverrides
                                .Select(r => new Core.Resources.AutoDeployReleaseOverrideResource(r.EnvironmentId, r.TenantId, r.ReleaseId)));

                    // The "{?aggregate}" suffix is appended after resolution, leaving an optional
                    // query parameter in the link for the client to expand. The Logo cacheBuster
                    // is derived from LogoAttachmentKey, so the URL changes when that key changes.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Projects.Get, new
                    {
                        id = project.Id
                    }))
                    .Add("Releases", routes.Api.Projects.GetReleases.Replace("{id}", project.Id))
                    .Add("Channels", routes.Api.Projects.GetChannels.Replace("{id}", project.Id))
                    .Add("Triggers", routes.Api.Projects.GetTriggers.Replace("{id}", project.Id))
                    .Add("ScheduledTriggers", routes.Api.Projects.GetScheduledTriggers.Replace("{id}", project.Id))
                    .Add("OrderChannels", routes.Api.Projects.OrderChannels.Replace("{id}", project.Id))
                    .Add("Variables", UrlTemplate.Resolve(routes.Api.Variables.Get, new { id = project.VariableSetId }))
                    .Add("Progression", UrlTemplate.Resolve(routes.Api.Progression.Get, new { id = project.Id }) + "{?aggregate}")
                    .Add("DeploymentProcess", UrlTemplate.Resolve(routes.Api.DeploymentProcesses.Get, new { id = project.DeploymentProcessId }))
                    .Add("Web", UrlTemplate.Resolve(routes.Web.Projects.Show, new { id = project.Id }))
                    .Add("Logo", UrlTemplate.Resolve(routes.Api.Projects.Logo, new { id = project.Id, cacheBuster = CacheBuster.MakeKey(project.LogoAttachmentKey) }));
                });

            #endregion

            #region LibraryVariableSets

            // Library variable set templates follow the same merge-by-Id and mapper rules as
            // project templates.
            Map<Core.Resources.LibraryVariableSetResource, Core.Model.Variables.LibraryVariableSet>(resourceMappingBuilders)
                .DoNotMap(s => s.Templates)
                .EnrichModel((libraryVariableSet, resource, ctx, mapper) =>
                {
                    libraryVariableSet.Templates.ReplaceAll(ActionTemplateParameterMapper(libraryVariableSet.Templates, resource.Templates, mapper).ToList());
                })
                .EnrichResource((libraryVariableSet, resource, ctx, mapper, routes) =>
                {
                    resource.Templates.AddRange(libraryVariableSet.Templates.Select(p => mapper.ConvertTo<Core.Resources.ActionTemplateParameterResource>(p)));

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.LibraryVariableSets.Get, new { id = libraryVariableSet.Id }))
                        .Add("Variables", UrlTemplate.Resolve(routes.Api.Variables.Get, new { id = libraryVariableSet.VariableSetId }));
                });
            #endregion

            #region CommunityActionTemplates

            // The model's ActionType and the resource's Type hold the same value under different
            // names, so they are copied by hand in both directions.
            Map<Core.Resources.CommunityActionTemplateResource, Core.Model.Projects.CommunityActionTemplate>(resourceMappingBuilders)
                .EnrichModel((template, resource, ctx, mapper) =>
                {
                    template.ActionType = resource.Type;
                    var oldParameters = template.Parameters;
                    // ToList completes the merge before ReplaceAll rewrites the same parameter
                    // list.
                    oldParameters.ReplaceAll(ActionTemplateParameterMapper(oldParameters, resource.Parameters, mapper).ToList());
                    // ToArray materialises the merged properties before template.Properties is
                    // replaced.
                    var properties = PropertyValueMapping.WriteProperties(resource.Properties, template.Properties).ToArray();
                    template.Properties.ReplaceAll(properties);
                })
                .EnrichResource((template, resource, ctx, mapper, routes) =>
                {
                    // Logo is resolved fully, with a cacheBuster, while InstalledTemplate and
                    // Installation are resolved only in part.
                    resource.Type = template.ActionType;
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.CommunityActionTemplates.Get, new { id = template.Id }))
                        .Add("Logo", UrlTemplate.Resolve(routes.Api.CommunityActionTemplates.Logo, new { id = template.Id, cacheBuster = CacheBuster.MakeKey(template.LogoAttachmentKey) }))
                        .Add("InstalledTemplate", UrlTemplate.ResolvePartial(routes.Api.CommunityActionTemplates.InstalledTemplate, new { id = template.Id }))
                        .Add("Installation", UrlTemplate.ResolvePartial(routes.Api.CommunityActionTemplates.Installation, new { id = template.Id }));

                    resource.Properties.AddRange(ReadProperties(template.Properties));
                    resource.Parameters.AddRange(template.Parameters.Select(p => mapper.ConvertTo<Core.Resources.ActionTemplateParameterResource>(p)));
                });

            #endregion

            #region ProjectGroups
            // A project group links to its own record and to the list of its projects.
            Map<Core.Resources.ProjectGroupResource, Core.Model.Projects.ProjectGroup>(resourceMappingBuilders)
                .EnrichResource((group, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ProjectGroups.Get, new
                    {
                        id = group.Id
                    }))
                    .Add("Projects", UrlTemplate.Resolve(routes.Api.ProjectGroups.Projects, new
                    {
                        id = group.Id
                    })));

            #endregion

            #region Releases
            // SelectedPackages is excluded from the automatic copy. The outgoing hook builds each
            // entry from the action name, package reference name and version.
            Map<Core.Resources.ReleaseResource, Core.Model.Projects.Release>(resourceMappingBuilders)
                .DoNotMap(release => release.SelectedPackages)
                .EnrichResource((release, resource, routes) =>
                {
                    // Only the snapshot ids are exposed, not the library variable set snapshot
                    // objects themselves.
                    resource.LibraryVariableSetSnapshotIds =
                        release.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId)
                            .ToList();
                    resource.SelectedPackages = release.SelectedPackages
                                .Select(item => new Core.Resources.SelectedPackage
                                {
                                    ActionName = item.ActionName,
                                    PackageReferenceName = item.PackageReferenceName,
                                    Version = item.Version
                                }
                            ).ToList();

                    // Links that point at snapshots resolve through the ordinary variable and
                    // deployment process routes, using the snapshot ids.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Releases.Get, new
                    {
                        id = release.Id
                    }))
                    .Add("Project", UrlTemplate.Resolve(routes.Api.Projects.Get, new { id = release.ProjectId }))
                    .Add("Progression", UrlTemplate.Resolve(routes.Api.Releases.Progression, new { id = release.Id }))
                    .Add("Deployments", routes.Api.Releases.GetDeployments.Replace("{id}", release.Id))
                    .Add("DeploymentTemplate", UrlTemplate.Resolve(routes.Api.Releases.DeploymentTemplate, new { id = release.Id }))
                    .Add("Artifacts", UrlTemplate.Resolve(routes.Api.Artifacts.Index, new { regarding = release.Id }))
                    .Add("ProjectVariableSnapshot", UrlTemplate.Resolve(routes.Api.Variables.Get, new { id = release.ProjectVariableSetSnapshotId }))
                    .Add("ProjectDeploymentProcessSnapshot", UrlTemplate.Resolve(routes.Api.DeploymentProcesses.Get, new { id = release.ProjectDeploymentProcessSnapshotId }))
                    .Add("Web", UrlTemplate.Resolve(routes.Web.Releases.Show, new { id = release.Id }))
                    .Add("SnapshotVariables", UrlTemplate.Resolve(routes.Api.Releases.SnapshotVariables, new { id = release.Id }))
                    .Add("Defects", UrlTemplate.Resolve(routes.Api.Defect.Index, new { id = release.Id }))
                    .Add("ReportDefect", UrlTemplate.Resolve(routes.Api.Defect.Report, new { id = release.Id }))
                    .Add("ResolveDefect", UrlTemplate.Resolve(routes.Api.Defect.Resolve, new { id = release.Id }));
                }).EnrichModel((model, resource) =>
                {
                    // Assembled is taken from the resource only for a model with no Id yet, and
                    // only when the value is later than one day after DateTimeOffset.MinValue. A
                    // resource that omits the field carries MinValue and is ignored, and this hook
                    // does not touch a release that already has an Id.
                    if (string.IsNullOrEmpty(model.Id) && resource.Assembled > DateTimeOffset.MinValue.AddDays(1))
                        model.Assembled = resource.Assembled;
                });

            #endregion

            #region Channels

            // Rules and TenantTags are excluded. Tags are converted in both directions, and rules
            // are only written out.
            Map<Core.Resources.ChannelResource, Core.Model.Projects.Channel>(resourceMappingBuilders)
                .DoNotMap(channel => channel.Rules)
                .DoNotMap(channel => channel.TenantTags)
                .EnrichModel((channel, resource, ctx) =>
                {
                    channel.TenantTags.Clear();
                    channel.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                })
                .EnrichResource((channel, resource, ctx, routes) =>
                {
                    // Each rule exposes its packages by name, plus LegacyActions: the rule's
                    // deployment action ids, converted to action names by
                    // ctx.CanonicalActionNameMapper within the channel's project.
                    resource.Rules = channel.Rules.Select(rule => new Core.Resources.ChannelVersionRuleResource
                        {
                            Id = rule.Id,
                            ActionPackages = ctx.DeploymentActionPackageNameMapper.MapToNames(channel.ProjectId, rule.DeploymentActionPackages),
                            LegacyActions = rule.DeploymentActionPackages.Select(ap => ap.DeploymentActionId).ToReferenceCollection()
                                .Map(actionIds => ctx.CanonicalActionNameMapper.GetNamesFromIds(channel.ProjectId, actionIds)).ToReferenceCollection(),
                            VersionRange = rule.VersionRange,
                            Tag = rule.Tag
                        })
                        .ToList();

                    resource.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(channel.TenantTags));
                });

            #endregion

            #region ProjectTriggers

            // The scheduled filter pairs carry no hooks and rely on the automatic copy.
            Map<Core.Resources.Triggers.ScheduledTriggers.DailyScheduledTriggerFilterResource, Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DailyScheduledTriggerFilter>(resourceMappingBuilders);

            Map<Core.Resources.Triggers.ScheduledTriggers.DaysPerWeekScheduledTriggerFilterResource, Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DaysPerWeekScheduledTriggerFilter>(resourceMappingBuilders);

            Map<Core.Resources.Triggers.ScheduledTriggers.DaysPerMonthScheduledTriggerFilterResource, Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.DaysPerMonthScheduledTriggerFilter>(resourceMappingBuilders);

            Map<Core.Resources.Triggers.ScheduledTriggers.CronScheduledTriggerFilterResource, Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters.CronScheduledTriggerFilter>(resourceMappingBuilders);

            // Both release-deploying trigger actions convert tenant tags from canonical names to
            // ids, with a clear first so the incoming list fully replaces the stored one.
            Map<Core.Resources.Triggers.DeployLatestReleaseActionResource, Core.Model.Projects.ProjectTrigger.DeployLatestReleaseAction>(resourceMappingBuilders)
                .DoNotMap(action => action.TenantTags)
                .EnrichModel((action, resource, ctx) =>
                {
                    action.TenantTags.Clear();
                    action.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                });

            Map<Core.Resources.Triggers.DeployNewReleaseActionResource, Core.Model.Projects.ProjectTrigger.DeployNewReleaseAction>(resourceMappingBuilders)
                .DoNotMap(action => action.TenantTags)
                .EnrichModel((action, resource, ctx) =>
                {
                    action.TenantTags.Clear();
                    action.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                });

            // Action and Filter are excluded. On the way in, only TriggerType is derived from the
            // resource. On the way out, ProjectTriggerMapping converts the filter and the action,
            // and the action conversion also receives the tag name mapper.
            Map<Core.Resources.ProjectTriggerResource, Core.Model.Projects.ProjectTrigger.ProjectTrigger>(resourceMappingBuilders)
                .DoNotMap(t => t.Action)
                .DoNotMap(t => t.Filter)
                .EnrichModel((trigger, resource, ctx) => trigger.TriggerType = ProjectTriggerMapping.MapToTriggerType(resource))
                .EnrichResource((trigger, resource, ctx, routes) =>
                {
                    resource.Filter = ProjectTriggerMapping.MapTriggerFilter(trigger.Filter);
                    resource.Action = ProjectTriggerMapping.MapTriggerAction(trigger.Action, ctx.CanonicalTagNameMapper);

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ProjectTriggers.Get, new { id = trigger.Id }))
                        .Add("Project", UrlTemplate.Resolve(routes.Api.Projects.Get, new { id = trigger.ProjectId }));
                });

            // Event categories and groups are stored as enum values but sent as strings.
            // Enum.Parse is case-sensitive, and a name that does not match a member throws
            // ArgumentException, which fails the whole conversion.
            Map<Core.Resources.Triggers.MachineFilterResource, Core.Model.Projects.ProjectTrigger.MachineFilter>(resourceMappingBuilders)
                .DoNotMap(f => f.EventCategories)
                .DoNotMap(f => f.EventGroups)
                .EnrichModel((filter, resource, ctx) =>
                {
                    filter.EventCategories.ReplaceAll(resource.EventCategories.Select(c => (Core.Model.Events.EventCategory)Enum.Parse(typeof(Core.Model.Events.EventCategory), c)));
                    filter.EventGroups.ReplaceAll(resource.EventGroups.Select(g => (Core.Model.Events.EventGroup)Enum.Parse(typeof(Core.Model.Events.EventGroup), g)));
                })
                .EnrichResource((filter, resource, ctx, routes) =>
                {
                    // ToString gives the member name, which is the same text Enum.Parse accepts on
                    // the way back in.
                    resource.EventCategories.ReplaceAll(filter.EventCategories.Select(c => c.ToString()));
                    resource.EventGroups.ReplaceAll(filter.EventGroups.Select(g => g.ToString()));
                });

            Map<Core.Resources.Triggers.AutoDeployActionResource, Core.Model.Projects.ProjectTrigger.AutoDeployAction>(resourceMappingBuilders);

            #endregion

            #region Subscriptions

            // A subscription only gets a self link. All its other fields come from the automatic
            // copy.
            Map<Core.Resources.SubscriptionResource, Core.Model.Subscriptions.Subscription>(resourceMappingBuilders)
                .EnrichResource((subscription, resource, ctx, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Subscriptions.Get, new
                    {
                        id = subscription.Id
                    })));
            #endregion

            #region Defects

            // Defects carry no hooks and rely on the automatic copy.
            Map<Core.Resources.DefectResource, Core.Model.Projects.Defect>(resourceMappingBuilders);

            #endregion

            #region Lifecycles

            // Registered on its own; the lifecycle pair below still builds its phases by hand.
            Map<Core.Resources.PhaseResource, Core.Model.Lifecycles.PhaseViewPhase>(resourceMappingBuilders);
            Map<Core.Resources.LifecycleResource, Core.Model.Lifecycles.Lifecycle>(resourceMappingBuilders)
                .EnrichResource((lifecycle, resource, routes) =>
                {
                    // Phases are rebuilt field by field. The two deployment target collections are
                    // cloned, so the resource does not share those collection instances with the
                    // model.
                    resource.Phases.ReplaceAll(
                        lifecycle.Phases.Select(step =>
                            new Core.Resources.PhaseResource
                            {
                                Id = step.Id,
                                Name = step.Name,
                                ReleaseRetentionPolicy = step.ReleaseRetentionPolicy,
                                TentacleRetentionPolicy = step.TentacleRetentionPolicy,
                                AutomaticDeploymentTargets = step.AutomaticDeploymentTargets.Clone(),
                                OptionalDeploymentTargets = step.OptionalDeploymentTargets.Clone(),
                                MinimumEnvironmentsBeforePromotion = step.MinimumEnvironmentsBeforePromotion,
                                IsOptionalPhase = step.IsOptionalPhase,
                            }));

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Lifecycles.Template, new { id = lifecycle.Id }))
                        .Add("Preview", UrlTemplate.Resolve(routes.Api.Lifecycles.Preview, new { id = lifecycle.Id }))
                        .Add("Projects", UrlTemplate.Resolve(routes.Api.Lifecycles.Projects, new { id = lifecycle.Id }));
                });

            #endregion

            #region MaintenanceConfiguration

            // Singleton configurations resolve their template with no parameters, so every
            // instance gets the same self link.
            Map<Core.Resources.MaintenanceConfigurationResource, Core.Model.Maintenance.MaintenanceConfiguration>(resourceMappingBuilders)
                .EnrichResource((maintenance, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.MaintenanceConfiguration.Template, new { })));
            #endregion

            #region FeaturesConfiguration

            Map<Core.Resources.FeaturesConfigurationResource, Core.Model.Features.FeaturesConfiguration>(resourceMappingBuilders)
                .EnrichResource((features, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.FeaturesConfiguration.Template, new { })));
            #endregion

            #region ServerConfigurations

            Map<Core.Resources.ServerConfigurationResource, Core.Model.Server.ServerConfiguration>(resourceMappingBuilders)
                .EnrichResource((features, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.ServerConfiguration.Template, new { })));
            #endregion

            #region Tasks

            // Arguments and QueueTimeExpiry are excluded. The resource carries an absolute expiry
            // time, while the model stores a span measured from QueueTime.
            Map<Core.Resources.TaskResource, Core.Model.ServerTasks.ServerTask>(resourceMappingBuilders)
                .DoNotMap(t => t.Arguments)
                .DoNotMap(t => t.QueueTimeExpiry)
                .EnrichModel((task, resource, ctx) =>
                {
                    // For example, QueueTime 10:00 with QueueTimeExpiry 10:30 stores 30 minutes. A
                    // resource without an expiry stores ServerTask.DefaultExpireTime.
                    task.QueueTimeExpiry = resource.QueueTimeExpiry.HasValue ? resource.QueueTimeExpiry.Value - resource.QueueTime : Core.Model.ServerTasks.ServerTask.DefaultExpireTime;

                    // The expiry is set before this check, so a resource with null Arguments still
                    // updates it, and leaves the arguments and properties untouched.
                    if (resource.Arguments == null)
                        return;

                    task.SetArguments(resource.Arguments);

                    if (resource.Arguments.ContainsKey("Properties"))
                    {
                        // The Properties entry is removed from the stored arguments and kept
                        // instead in task.Properties, in typed form.
                        task.Arguments.Remove("Properties");

                        // The Properties value arrives untyped. Converting it to a JObject and
                        // then back with a serializer that has the PropertyValueResource converter
                        // yields a typed dictionary of property values.
                        var jsonSerializer = new Newtonsoft.Json.JsonSerializer();
                        jsonSerializer.Converters.Add(new Core.Resources.PropertyValueResource.PropertyValueJsonConverter());
                        var resourcePropertyDictionary =
                            Newtonsoft.Json.Linq.JObject
                                .FromObject(resource.Arguments["Properties"])
                                .ToObject<Dictionary<string, Core.Resources.PropertyValueResource>>(jsonSerializer);
                        // The typed values are merged against the task's current properties by
                        // WriteProperties, then materialised before the replace.
                        task.Properties.ReplaceAll(PropertyValueMapping.WriteProperties(resourcePropertyDictionary, task.Properties).ToArray());
                    }
                })
                .EnrichModel<TasksSpaceIdModelEnricher>()
                .EnrichResource((task, resource, routes) =>
                {
                    // An expiry of TimeSpan.MaxValue is treated as no expiry, so the resource
                    // field is left unset instead of holding an absolute time that cannot be
                    // represented.
                    if (task.QueueTimeExpiry < TimeSpan.MaxValue)
                    {
                        resource.QueueTimeExpiry = task.QueueTimeExpiryDateTimeOffset;
                    }

                    resource.Arguments = task.GetArguments<Dictionary<string, object>>();

                    // Properties are put back into Arguments under the "Properties" key only when
                    // there are any. This mirrors the way the model hook takes them out.
                    if (task.Properties.Count > 0)
                    {
                        var propertyResourceDictionary = new Dictionary<string, Core.Resources.PropertyValueResource>();
                        propertyResourceDictionary.AddRange(ReadProperties(task.Properties));
                        resource.Arguments["Properties"] = propertyResourceDictionary;
                    }

                    // Any state other than Queued counts as picked up by the processor.
                    resource.HasBeenPickedUpByProcessor = task.State != Core.Resources.TaskState.Queued;
                    // Without a completion time, Completed shows the state name followed by "...",
                    // except for TimedOut, which shows "Timed out". With a completion time it
                    // shows the formatted date and time.
                    resource.Completed = task.CompletedTime == null
                        ? (task.State != Core.Resources.TaskState.TimedOut ? task.State.ToString() + "..." : "Timed out")
                        : task.CompletedTime.NormalFormatDateAndTimeWithSecondsWithTimeZone();
                    // A task that has never been updated reports its queue time as its last
                    // update, converted to a UTC DateTime.
                    resource.LastUpdatedTime = (task.LastUpdatedTime ?? task.QueueTime).UtcDateTime;
                    resource.Duration = task.GetDuration().FriendlyDuration();
                    resource.ServerNode = task.ServerNodeId;
                    // QueuedBehind and Details get optional query templates appended after
                    // resolution, so clients can fill in skip/take and verbose/tail.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Tasks.Get, new { id = task.Id }))
                        .Add("Web", UrlTemplate.Resolve(routes.Web.Tasks.Show, new { id = task.Id }))
                        .Add("Raw", UrlTemplate.Resolve(routes.Api.Tasks.Raw, new { id = task.Id }))
                        .Add("Rerun", UrlTemplate.Resolve(routes.Api.Tasks.Rerun, new { id = task.Id }))
                        .Add("Cancel", UrlTemplate.Resolve(routes.Api.Tasks.Cancel, new { id = task.Id }))
                        .Add("State", UrlTemplate.Resolve(routes.Api.Tasks.State, new { id = task.Id }))
                        .Add("QueuedBehind", UrlTemplate.Resolve(routes.Api.Tasks.QueuedBehind, new { id = task.Id }) + "{?skip,take}")
                        .Add("Details", UrlTemplate.Resolve(routes.Api.Tasks.Details, new { id = task.Id }) + "{?verbose,tail}");

                    // Artifact and interruption links appear only when the resource already has a
                    // SpaceId by the time this hook runs.
                    if (resource.SpaceId != null)
                    {
                        resource.Links
                            .Add("Artifacts", UrlTemplate.Resolve(routes.Api.Artifacts.Index, new {regarding = task.Id}))
                            .Add("Interruptions", UrlTemplate.Resolve(routes.Api.Interruptions.Index, new {regarding = task.Id}));
                    }
                });
            #endregion

            #region Tenants

            // Tenant tags are converted between ids and canonical names like the other tagged
            // pairs. The Logo link's cacheBuster is derived from LogoAttachmentKey.
            Map<Core.Resources.TenantResource, Core.Model.Tenants.Tenant>(resourceMappingBuilders)
                .DoNotMap(tenant => tenant.TenantTags)
                .EnrichModel((tenant, resource, ctx) =>
                {
                    tenant.TenantTags.Clear();
                    tenant.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                })
                .EnrichResource((tenant, resource, ctx, routes) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Tenants.Get, new
                        {
                            id = tenant.Id
                        }))
                        .Add("Variables", UrlTemplate.Resolve(routes.Api.Tenants.GetVariables, new
                        {
                            id = tenant.Id
                        }))
                    .Add("Logo", UrlTemplate.Resolve(routes.Api.Tenants.Logo, new { id = tenant.Id, cacheBuster = CacheBuster.MakeKey(tenant.LogoAttachmentKey) }));
                    resource.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(tenant.TenantTags));
                });

            #endregion

            #region TagSets

            // Tags are only written out here, and each tag's canonical name is looked up by its
            // id.
            Map<Core.Resources.TagSetResource, Core.Model.TagSets.TagSet>(resourceMappingBuilders)
                .DoNotMap(tagSet => tagSet.Tags)
                .EnrichResource((tagSet, resource, ctx, routes) =>
                {
                    resource.Tags = tagSet.Tags.Select(t => new Core.Resources.TagResource
                    {
                        Id = t.Id,
                        CanonicalTagName = ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Id),
                        Color = t.Color,
                        Description = t.Description,
                        Name = t.Name,
                        SortOrder = t.SortOrder
                    }).ToArray();

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.TagSets.Template, new
                    {
                        id = tagSet.Id
                    }));
                });

            #endregion

            #region Users

            // RegisterCommand is included as a subtype converting to the same User model.
            // Identities are excluded from the automatic copy and reconciled by hand.
            Map<Core.Resources.UserResource, Core.Model.Users.User>(resourceMappingBuilders)
                .IncludeSubType<Core.Resources.RegisterCommand, Core.Model.Users.User>()
                .DoNotMap(x => x.Identities)
                .EnrichResource((user, resource, routes) =>
                {
                    // IsRequestor is set only when a principal has been established. Otherwise it
                    // keeps its default.
                    if (OctopusPrincipal.IsEstablished)
                        resource.IsRequestor = user.Id == OctopusPrincipal.Current.Id;

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Users.Get, new { id = user.Id }))
                        .Add("Permissions", UrlTemplate.ResolvePartial(routes.Api.UserPermissions.Index, new {id = user.Id}))
                        .Add("PermissionsConfiguration", UrlTemplate.ResolvePartial(routes.Api.UserPermissions.Configuration, new {id = user.Id}))
                        .Add("Spaces", UrlTemplate.ResolvePartial(routes.Api.Users.Spaces, new {id = user.Id}))
                        .Add("ApiKeys", routes.Api.ApiKeys.Template.Replace("{userId}", user.Id));

                    // The Avatar link needs an email address that is not blank or whitespace.
                    if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                        resource.Links.Add("Avatar", UrlTemplate.Resolve(routes.External.Users.Gravatar(user.EmailAddress), new { }));

                    // This reads resource.Username, so it depends on the automatic copy having
                    // filled Username before the hook runs.
                    if (String.IsNullOrWhiteSpace(resource.DisplayName))
                        resource.DisplayName = resource.Username;

                    resource.CanPasswordBeEdited = user.CanPasswordBeEdited;
                    resource.Identities = user.Identities.Select(x => x.ToResource()).ToArray();
                })
                .EnrichModel((user, resource) =>
                {
                    // A null Identities list leaves the model's identities untouched. Otherwise
                    // the model is reconciled to the incoming set: starting from {A, B} with
                    // incoming {B, C}, A is removed and C is added, giving {B, C}.
                    if (resource.Identities != null)
                    {
                        user.Identities.RemoveWhere(ui => !resource.Identities.Any(ui.Equals));

                        // New identities are computed after the removal. The HashSet collapses
                        // incoming entries that convert to equal identities, so each is added
                        // once.
                        var newIdentities = new HashSet<Octopus.Data.Model.User.Identity>(resource.Identities
                            .Where(ri => !user.Identities.Any(ui => ui.Equals(ri)))
                            .Select(i => i.ToIdentity()));

                        user.Identities.AddRange(newIdentities);
                    }
                });
            #endregion

            #region Accounts

            // The base account pair handles tenant tags for every account subtype. The subtype Map
            // calls below are created from this builder through InheritOrCreateBuilder, so this
            // pair must stay above them.
            Map<AccountResource, Core.Model.Environments.Accounts.Account>(resourceMappingBuilders)
                .IncludeSubType<UsernamePasswordAccountResource, Core.Model.Environments.Accounts.UsernamePasswordAccount>()
                .IncludeSubType<TokenAccountResource, Core.Model.Environments.Accounts.TokenAccount>()
                .IncludeSubType<AzureSubscriptionAccountResource, Core.Model.Environments.Accounts.AzureAccount>()
                .IncludeSubType<AzureServicePrincipalAccountResource, Core.Model.Environments.Accounts.AzureServicePrincipalAccount>()
                .IncludeSubType<SshKeyPairAccountResource, Core.Model.Environments.Accounts.SshKeyPairAccount>()
                .IncludeSubType<AmazonWebServicesAccountResource, Core.Model.Environments.Accounts.AmazonWebServicesAccount>()
                .DoNotMap(acc => acc.TenantTags)
                .EnrichModel((acc, resource, ctx) =>
                {
                    acc.TenantTags.Clear();
                    acc.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                })
                .EnrichResource((acc, resource, ctx, routes) =>
                {
                    resource.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(acc.TenantTags));
                });

            Map<AzureSubscriptionAccountResource, Core.Model.Environments.Accounts.AzureAccount>(resourceMappingBuilders)
                .EnrichResource((account, resource, routes) =>
                {
                    // This adds to the Links already on the resource, so a self link, if any, has
                    // to come from elsewhere.
                    resource.Links = resource.Links.Add("PublicKey", UrlTemplate.Resolve(routes.Api.Accounts.PublicKey, new
                    {
                        id = account.Id
                    }));

                    resource.Links.Add("StorageAccounts", UrlTemplate.Resolve(routes.Api.Accounts.Azure.StorageAccounts, new
                    {
                        id = account.Id
                    }));

                    resource.Links.Add("WebSites", UrlTemplate.Resolve(routes.Api.Accounts.Azure.WebSites, new
                    {
                        id = account.Id
                    }));

                    // WebSiteSlots is resolved only in part. The other Azure links here are fully
                    // resolved from the account id.
                    resource.Links.Add("WebSiteSlots", UrlTemplate.ResolvePartial(routes.Api.Accounts.Azure.WebSiteSlots, new
                    {
                        id = account.Id
                    }));
                });

            // Resource group, storage and web site links are added onto the existing Links, each
            // keyed on the account id.
            Map<AzureServicePrincipalAccountResource, Core.Model.Environments.Accounts.AzureServicePrincipalAccount>(resourceMappingBuilders)
                .EnrichResource((account, resource, routes) =>
                {
                    resource.Links.Add("ResourceGroups", UrlTemplate.Resolve(routes.Api.Accounts.Azure.ResourceGroups, new
                    {
                        id = account.Id
                    }));
                    resource.Links.Add("StorageAccounts", UrlTemplate.Resolve(routes.Api.Accounts.Azure.StorageAccounts, new
                    {
                        id = account.Id
                    }));

                    resource.Links.Add("WebSites", UrlTemplate.Resolve(routes.Api.Accounts.Azure.WebSites, new
                    {
                        id = account.Id
                    }));

                    resource.Links.Add("WebSiteSlots", UrlTemplate.ResolvePartial(routes.Api.Accounts.Azure.WebSiteSlots, new
                    {
                        id = account.Id
                    }));
                });

            // These four subtype pairs add nothing of their own. They rely on what they inherit
            // from the base account builder.
            Map<AmazonWebServicesAccountResource, Core.Model.Environments.Accounts.AmazonWebServicesAccount>(resourceMappingBuilders);

            Map<UsernamePasswordAccountResource, Core.Model.Environments.Accounts.UsernamePasswordAccount>(resourceMappingBuilders);

            Map<SshKeyPairAccountResource, Core.Model.Environments.Accounts.SshKeyPairAccount>(resourceMappingBuilders);

            Map<TokenAccountResource, Core.Model.Environments.Accounts.TokenAccount>(resourceMappingBuilders);

            #endregion

            #region DeploymentProcesses

            // Steps and actions are built by hand so that ids stored on the model can be shown as
            // names. Channels, packages and tenant tags are resolved through the context mappers,
            // and the container and worker pool are converted the same way.
            Map<Core.Resources.DeploymentProcessResource, Core.Model.Projects.DeploymentProcess>(resourceMappingBuilders)
                .EnrichResource((deploymentProcess, resource, ctx, routes) =>
                {
                    foreach (var step in deploymentProcess.Steps)
                    {
                        var deploymentStepResource = new Core.Resources.DeploymentStepResource
                        {
                            Id = step.Id,
                            Name = step.Name,
                            Condition = step.Condition,
                            StartTrigger = step.StartTrigger,
                            PackageRequirement = step.PackageRequirement,
                        };
                        resource.Steps.Add(deploymentStepResource);

                        deploymentStepResource.Properties.AddRange(ReadProperties(step.Properties));
                        // Environment lists are copied into new lists, and the action properties
                        // are converted into a fresh dictionary.
                        deploymentStepResource.Actions.AddRange(
                            step.Actions.Select(action => new Core.Resources.DeploymentActionResource
                            {
                                Id = action.Id,
                                ActionType = action.ActionType,
                                Channels = ctx.CanonicalChannelNameMapper.GetNamesFromIds(
                                    deploymentProcess.ProjectId,
                                    action.Channels),
                                Condition = action.Condition,
                                Container = ctx.ActionContainerMapper.MapToContainerResource(deploymentProcess.ProjectId, action.Container),
                                Environments = action.Environments.ToList(),
                                ExcludedEnvironments = action.ExcludedEnvironments.ToList(),
                                IsDisabled = action.IsDisabled,
                                IsRequired = action.IsRequired,
                                Name = action.Name,
                                Packages = ctx.DeploymentActionPackageNameMapper.MapToNames(step.Actions, action.Packages),
                                Properties = ReadProperties(action.Properties).ToDictionary(kvp => kvp.Key, v => v.Value),
                                TenantTags = ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(action.TenantTags),
                                WorkerPool = ctx.SpecialVariableMapper.ConvertIdToVariable(action.WorkerPoolId),
                                Slug = action.Slug,
                                WorkerPoolVariable = action.WorkerPoolVariable,
                            }));
                    }

                    // The Project link is resolved from OwnerId, and Template is filled by plain
                    // {id} replacement.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.DeploymentProcesses.Get, new { id = deploymentProcess.Id }))
                        .Add("Project", UrlTemplate.Resolve(routes.Api.Projects.Get, new { id = deploymentProcess.OwnerId }))
                        .Add("Template", routes.Api.DeploymentProcesses.GetTemplate.Replace("{id}", deploymentProcess.Id));
                });

            #endregion

            #region Variables

            // Variables is excluded, and no hook fills it, so this pair maps only the set's other
            // fields plus its self link.
            Map<Core.Resources.VariableSetResource, Core.Model.Variables.VariableSet>(resourceMappingBuilders)
                .DoNotMap(s => s.Variables)
                .EnrichResource((vars, resource, ctx, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Variables.Get, new { id = vars.Id })));
            #endregion

            #region CalvaDorNodes

            // The self link is resolved from resource.Id while Details uses the node's model Id,
            // so the self link depends on the automatic copy having set the resource Id.
            Map<Core.Resources.CalvaDorNodeResource, CalvaDorNode>(resourceMappingBuilders)
                .EnrichResource((serverNode, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.CalvaDorNodes.Get, new { id = resource.Id })).Add("Details", UrlTemplate.Resolve(routes.Api.CalvaDorNodes.Details, new
                    {
                        id = serverNode.Id
                    })));
            #endregion

            #region MachinePolicies
            // A machine policy links to the machines and workers that use it, both keyed on the
            // policy id.
            Map<Core.Resources.MachinePolicyResource, Core.Model.Policies.MachinePolicy>(resourceMappingBuilders)
                .EnrichResource((machinePolicy, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.MachinePolicies.Get, new
                    {
                        id = machinePolicy.Id
                    }))
                    .Add("Machines", UrlTemplate.Resolve(routes.Api.MachinePolicies.Machines, new
                    {
                        id = machinePolicy.Id
                    }))
                    .Add("Workers", UrlTemplate.Resolve(routes.Api.MachinePolicies.Workers, new
                    {
                        id = machinePolicy.Id
                    })));
            #endregion

            #region Proxies
            // The password is excluded from the automatic copy. The hook below decides when the
            // stored password changes.
            Map<Core.Resources.ProxyResource, Core.Model.Machines.Proxy>(resourceMappingBuilders)
                .DoNotMap(p => p.Password)
                .EnrichModel((proxy, resource) =>
                {
                    // We only support HTTP proxies at the moment.
                    proxy.ProxyType = Halibut.Transport.Proxy.ProxyType.HTTP;

                    // Only update the password if we're supplied one explicitly.
                    if (!string.IsNullOrWhiteSpace(resource.Password.NewValue))
                    {
                        // The explicit-value case takes precedence. A blank NewValue with HasValue
                        // still true leaves the stored password as it is.
                        proxy.Password = resource.Password.NewValue;
                    }
                    // If they explicitly set the password to empty then remove it
                    else if (!resource.Password.HasValue)
                    {
                        proxy.Password = null;
                    }

                    // If they supply a username and then clear it then remove the password too
                    if (string.IsNullOrWhiteSpace(resource.Username))
                    {
                        // This check runs last, so a blank username clears both the password and
                        // the username even if a new password was just set.
                        proxy.Password = null;
                        proxy.Username = null;
                    }

                })
                .EnrichResource((proxy, resource, routes) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.Proxies.Get, new
                    {
                        id = proxy.Id
                    }));

                    // The outgoing resource carries only a flag saying whether a password is
                    // stored, not the password itself.
                    resource.Password = new SensitiveValue { HasValue = !string.IsNullOrWhiteSpace(proxy.Password) };
                    resource.ProxyType = proxy.ProxyType.ToString();
                });
            #endregion

            #region UpgradeConfigurations
            // The upgrade configuration only gets a parameterless self link.
            Map<Core.Resources.UpgradeConfigurationResource, UpgradeConfiguration>(resourceMappingBuilders)
                .EnrichResource((upgrade, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.UpgradeConfiguration.Template, new { })));
            #endregion

            #region Letsencrypt configuration
            // This configuration resource also gets only a parameterless self link.
            Map<Core.Resources.LetsEncryptConfigurationResource, Core.Model.LetsEncrypt.LetsEncryptConfiguration>(resourceMappingBuilders)
                .EnrichResource((configuration, resource, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.LetsEncryptConfiguration.Template, new { })));
            #endregion

            #region Certificate configuration
            // The stored certificate data is encrypted, so the outgoing hook decrypts it each time
            // it maps, in order to describe the chain.
            Map<Core.Resources.CertificateResource, Core.Model.Certificate>(resourceMappingBuilders)
                .DoNotMap(cert => cert.TenantTags)
                .EnrichModel((cert, resource, ctx) =>
                {
                    cert.TenantTags.Clear();
                    cert.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetTagIdsFromCanonicalTagNames(resource.TenantTags));
                })
                .EnrichResource((cert, resource, ctx, routes) =>
                {
                    var certData = ctx.CertificateEncryption.Decrypt(cert.CertificateData);
                    // Each certificate in the chain is described by its own thumbprint, validity
                    // dates, names, version and serial number.
                    resource.CertificateChain = certData.CertificateChain.Select(x => new Core.Resources.CertificateResource.X509Certificate
                    {
                        Thumbprint = x.Thumbprint,
                        NotAfter = x.NotAfter,
                        NotBefore = x.NotBefore,
                        SubjectDistinguishedName = x.SubjectName.ToString(),
                        IssuerDistinguishedName = x.IssuerName.ToString(),
                        Version = x.Version,
                        SerialNumber = x.SerialNumber,
                        SignatureAlgorithmName = certData.X509Certificate.SignatureAlgorithmName,
                    }).ToArray();

                    resource.TenantTags.AddRange(ctx.CanonicalTagNameMapper.GetCanonicalTagNamesFromTagIds(cert.TenantTags));
                    // The flag is true both when no principal is established and when the
                    // principal lacks the CertificatesView permission.
                    resource.PrivateKeyAccessDenied = !OctopusPrincipal.IsEstablished || !OctopusPrincipal.Current.HasPermission(Core.Security.Permissions.CertificatesView);
                });
            #endregion

            #region Performance configuration
            Map<Core.Resources.PerformanceConfigurationResource, Core.Model.Configuration.PerformanceConfiguration>(resourceMappingBuilders)
                .EnrichResource((configuration, resource, context, routes) =>
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Api.PerformanceConfiguration.Template, new { })));
            #endregion

            // Space resources are filled by an enricher type instead of an inline hook.
            Map<Core.Resources.SpaceResource, Core.Model.Spaces.Space>(resourceMappingBuilders)
                .EnrichResource<SpaceResourceEnricher>();

            return resourceMappingBuilders;
        }

        /// <summary>
        /// Shared by the deployment target and worker pairs. The endpoint resource is built by
        /// MachineMapping. A thumbprint is added for endpoints that are a TentacleEndpoint, and a
        /// Uri is added only when that endpoint is also a ListeningTentacleEndpoint.
        /// </summary>
        static void MachineResourceMapper(Core.Resources.MachineResource resource, Core.Model.Machines.Machine machine)
        {
            resource.HealthStatus = Core.Features.Machines.MachineMapping.GetMachineHealthStatusSummary(machine);
            resource.Status = Core.Features.Machines.MachineMapping.GetMachineStatus(machine);
            resource.HasLatestCalamari = machine.HasLatestCalamari;

            var endpoint = machine.Endpoint;

            resource.Endpoint = Core.Features.Machines.MachineMapping.MapMachineEndpoint(endpoint, machine);
            if (endpoint is Core.Model.Machines.Endpoints.TentacleEndpoint tentacle)
            {
                resource.Thumbprint = tentacle.Thumbprint;

                if (endpoint is Core.Model.Machines.Endpoints.ListeningTentacleEndpoint listening)
                {
                    resource.Uri = listening.Uri.ToString();
                }
            }
        }

        /// <summary>
        /// A lazy iterator that yields one model parameter per incoming parameter, in incoming
        /// order. A match by Id is updated in place and yields the existing object, while an
        /// unmatched one is created through the mapper. Callers replace their list with the result,
        /// so existing parameters with no incoming match drop out: existing [p1, p2] with incoming
        /// [p2', p3] gives [updated p2, new p3].
        /// </summary>
        private static IEnumerable<Core.Model.Projects.ActionTemplateParameter> ActionTemplateParameterMapper(
            IList<Core.Model.Projects.ActionTemplateParameter> existingParameters,
            IList<Core.Resources.ActionTemplateParameterResource> newParameters,
            IResourceMapper mapper)
        {
            foreach (var newParameter in newParameters)
            {
                // A linear search for each incoming parameter, so the cost grows with the product
                // of the two list sizes.
                var existingParameter = existingParameters.FirstOrDefault(orig => orig.Id.Equals(newParameter.Id));
                if (existingParameter == null)
                {
                    // New property
                    yield return mapper.ApplyToNew<Core.Model.Projects.ActionTemplateParameter>(newParameter);
                    continue;
                }

                // Apply new values to existing property
                mapper.ApplyToExisting(newParameter, existingParameter);
                yield return existingParameter;
            }
        }

        /// <summary>
        /// Keeps only the definitions for the given scope field and turns each into an id/name
        /// reference.
        /// </summary>
        static List<Core.Resources.ReferenceDataItem> GetReferences(Core.Resources.ScopeField field,
            IEnumerable<Core.Model.Variables.ScopeValueDefinition> scopeValueDefinitions)
        {
            return
                scopeValueDefinitions.Where(v => v.Field == field)
                    .Select(v => new Core.Resources.ReferenceDataItem(v.Id, v.Name))
                    .ToList();
        }

        /// <summary>
        /// A lazy projection that keeps every key and converts each value with
        /// PropertyValueMapping.ToResource. It is enumerated when the caller's AddRange or
        /// ToDictionary consumes it.
        /// </summary>
        static IEnumerable<KeyValuePair<string, Core.Resources.PropertyValueResource>> ReadProperties(Octopus.Core.Model.PropertiesDictionary properties)
        {
            return properties.Select(p => new KeyValuePair<string, Core.Resources.PropertyValueResource>(p.Key, PropertyValueMapping.ToResource(p.Value)));
        }

        /// <summary>
        /// A template that is an ActionTemplateVersion gets the versioned logo route, which carries
        /// its version. Any other template gets the plain route. Both add a cacheBuster derived
        /// from LogoAttachmentKey.
        /// </summary>
        Octopus.Data.Model.Href GetActionTemplateLogoUrl(Octopus.Core.Model.Projects.ActionTemplate template, CalvaDor.Web.Routes.Api.ActionTemplateRoutes routes)
        {
            if (template is Core.Model.Projects.ActionTemplateVersion)
            {
                return UrlTemplate.Resolve(routes.VersionedLogo, new
                {
                    id = template.Id,
                    version = template.Version,
                    cacheBuster = CacheBuster.MakeKey(template.LogoAttachmentKey)
                });
            }

            return UrlTemplate.Resolve(routes.Logo, new
            {
                id = template.Id,
                cacheBuster = CacheBuster.MakeKey(template.LogoAttachmentKey)
            });
        }

        /// <summary>
        /// The builder is added to the list before being returned, so the caller's fluent calls
        /// configure the same instance that LoadMappings will later build.
        /// </summary>
        ResourceMappingBuilder<TResource, TModel> Map<TResource, TModel>(List<IResourceMappingBuilder> resourceMappingBuilders) where TResource : class where TModel : class
        {
            var builder = InheritOrCreateBuilder<TResource, TModel>(resourceMappingBuilders);
            resourceMappingBuilders.Add(builder);
            return builder;
        }

        /// <summary>
        /// Looks for builders that already named this pair with IncludeSubType. With none, a fresh
        /// builder is created. With exactly one, the new builder comes from that builder's
        /// InheritFrom. With more than one, it throws.
        /// </summary>
        static ResourceMappingBuilder<TResource, TModel> InheritOrCreateBuilder<TResource, TModel>(IEnumerable<IResourceMappingBuilder> existingMappings)
            where TResource : class
            where TModel : class
        {
            var inheritingMappingBuilders = existingMappings
                .Where(m => m.SubTypeHasBeenIncluded(typeof (TResource), typeof (TModel)))
                .ToList();

            if (inheritingMappingBuilders.Count > 1)
            {
                // Thrown while the lookup is being built, so it surfaces at the first
                // TryGetMappingsFor or ValidateMappings call and names the offending pair.
                throw new NotSupportedException("Multiple inheritance of mappings is not supported. " + typeof (TResource).FullName + " -> " + typeof (TModel).FullName);
            }

            if (!inheritingMappingBuilders.Any())
                return new ResourceMappingBuilder<TResource, TModel>();

            return inheritingMappingBuilders[0].InheritFrom<TResource, TModel>();
        }

        /// <summary>
        /// The adapter handed to each contributor. Its Map goes through the outer Map into the
        /// shared builder list, and it returns the concrete builder wrapped in
        /// PluginResourceMappingBuilder.
        /// </summary>
        class PluginResourceMappingsBuilder : IResourceMappingsBuilder
        {
            readonly ResourceMappings mappings;
            readonly List<IResourceMappingBuilder> baseMappingBuilders;

            public PluginResourceMappingsBuilder(ResourceMappings mappings, List<IResourceMappingBuilder> baseMappingBuilders)
            {
                this.mappings = mappings;
                this.baseMappingBuilders = baseMappingBuilders;
            }

            public IResourceMappingBuilder<TResource, TModel> Map<TResource, TModel>() 
                where TResource : class where TModel : class
            {
                // Going through the outer Map means a contributor's subtype pair can inherit from
                // a built-in IncludeSubType declaration.
                var builder = mappings.Map<TResource, TModel>(baseMappingBuilders);
                return new PluginResourceMappingBuilder<TResource, TModel>(builder);
            }
        }
    }
}
