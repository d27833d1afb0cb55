/*
 * Converts between API resource objects and stored model objects in both directions, using one
 * static table of mapping definitions built the first time the class is used. The static
 * constructor registers each resource/model pair through Map and attaches callbacks that fill
 * links, tag names, properties and other derived fields. It then validates the whole table and
 * throws if any definition reports errors. At run time ConvertTo builds a resource from a model,
 * and ApplyToNew and ApplyToExisting write a resource into a fresh or loaded model. All three
 * resolve a registered mapping from the runtime types and pass this instance as context, so
 * callbacks can reach the tag and action name mappers and convert nested objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Security.Permissions;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web
{
    /// <summary>
    /// The class is both the public mapper and the context handed to enrich callbacks, so nested
    /// conversions made inside callbacks go back through the same instance and its name mappers.
    /// </summary>
    public class ResourceMapper : IResourceMapper, IResourceMappingContext
    {
        /// <summary>
        /// Registration table keyed by resource type. Each entry lists the mappings for that
        /// resource type, one per registered model type, in registration order. The table is
        /// static, filled by DefineMappings during type initialisation and shared by all instances;
        /// only the name mappers are per instance.
        /// </summary>
        private static readonly IDictionary<Type, List<ResourceMapping>> Mappings = new Dictionary<Type, List<ResourceMapping>>();

        /// <summary>
        /// The two mappers are only stored here. Callbacks read them through the context to
        /// translate between tag or action ids and the names the API exposes.
        /// </summary>
        public ResourceMapper(ICanonicalTagNameMapper canonicalTagNameMapper, ICanonicalActionNameMapper canonicalActionNameMapper)
        {
            CanonicalTagNameMapper = canonicalTagNameMapper;
            CanonicalActionNameMapper = canonicalActionNameMapper;
        }

        /// <summary>
        /// Runs once, before the first use of the class. If DefineMappings throws, the runtime
        /// wraps the error in a TypeInitializationException, and every later attempt to use the
        /// class fails the same way.
        /// </summary>
        static ResourceMapper()
        {
            DefineMappings();
        }

        public ICanonicalTagNameMapper CanonicalTagNameMapper { get; }

        public ICanonicalActionNameMapper CanonicalActionNameMapper { get; }

        /// <summary>
        /// Registers the resource/model pairs. Each Map call stores its definition at once, so the
        /// fluent calls chained after it (DoNotMap, EnrichModel, EnrichResource, IncludeSubType)
        /// act on a definition already in the table. Two-parameter callbacks take the model and the
        /// resource; three-parameter ones also receive the context. EnrichResource callbacks supply
        /// resource-side values such as links; EnrichModel callbacks write posted values into the
        /// model. Validation runs only after the last registration.
        /// </summary>
        static void DefineMappings()
        {
            Map<ArtifactResource, Octopus.Core.Model.ServerTasks.Artifact>()
                .EnrichResource((artifact, resource) =>
                {
                    // Artifacts get a self link and a separate Content link, both resolved from
                    // the artifact id.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Get, new { id = artifact.Id }))
                        .Add("Content", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.GetContent, new { id = artifact.Id }));
                });

            // DefaultValue is marked DoNotMap and converted through PropertyValueMapping in both
            // callbacks, because the model and the resource hold it in different forms.
            Map<ActionTemplateParameterResource, Octopus.Core.Model.Projects.ActionTemplateParameter>()
                .DoNotMap(model => model.DefaultValue)
                .EnrichResource((template, resource, ctx) =>
                {
                    resource.DefaultValue = PropertyValueMapping.ToResource(template.DefaultValue);
                })
                .EnrichModel((template, resource) =>
                {
                    // A parameter posted without an Id receives a new GUID string, so every stored
                    // parameter has an id that ActionTemplateParameterMapper can match on a later
                    // write.
                    template.Id = resource.Id ?? Guid.NewGuid().ToString();
                    // ToModel receives the currently stored value as well as the posted one, so
                    // the result can depend on what was already there.
                    template.DefaultValue = PropertyValueMapping.ToModel(template.DefaultValue, resource.DefaultValue);
                });

            Map<ActionTemplateResource, Octopus.Core.Model.Projects.ActionTemplate>()
                .EnrichModel((template, resource, ctx) =>
                {
                    // Parameters are merged by id rather than rebuilt. A posted id that matches a
                    // stored parameter updates that parameter in place, an unknown id creates a
                    // new one, and stored parameters missing from the post are left out. ToList
                    // runs the lazy merge to the end before the list it reads from is replaced.
                    template.Parameters.ReplaceAll(ActionTemplateParameterMapper(template.Parameters, resource.Parameters, ctx).ToList());

                    // ToArray likewise evaluates the written properties against the current
                    // dictionary before that dictionary is replaced.
                    var properties = PropertyValueMapping.WriteProperties(resource.Properties, template.Properties).ToArray();
                    template.Properties.ReplaceAll(properties);
                })
                .EnrichResource((template, resource, ctx) =>
                {
                    // The Logo link depends on whether the model is a versioned template (see
                    // GetActionTemplateLogoUrl). Versions is built with ResolvePartial instead of
                    // Resolve.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.ActionTemplates.Get, new { id = template.Id }))
                        .Add("Usage", UrlTemplate.Resolve(WebRoutes.Api.ActionTemplates.Usage, new { id = template.Id }))
                        .Add("Logo", GetActionTemplateLogoUrl(template))
                        .Add("ActionsUpdate", UrlTemplate.Resolve(WebRoutes.Api.ActionTemplates.ActionsUpdate, new { id = template.Id }))
                        .Add("Versions", UrlTemplate.ResolvePartial(WebRoutes.Api.ActionTemplates.Versions, new { id = template.Id }));

                    resource.Properties.AddRange(ReadProperties(template.Properties));

                    // Each nested parameter is converted through the context in Reference mode,
                    // which reuses the ActionTemplateParameter mapping registered above.
                    resource.Parameters.AddRange(template.Parameters.Select(p => ctx.ConvertTo<ActionTemplateParameterResource>(p, ResourceMapperMode.Reference)));
                })
                .IncludeSubType<ActionTemplateResource, Octopus.Core.Model.Projects.ActionTemplateVersion>();

            Map<ApiKeyResource, ApiKey>()
                .EnrichResource((apiKey, resource) =>
                {
                    // The API key link is resolved from both the key id and the id of the user who
                    // owns the key.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.ApiKeys.Template, new { id = apiKey.Id, userId = apiKey.UserId }));
                });

            // Teams store tenant tags as tag ids, while the API exposes canonical tag names. The
            // list is marked DoNotMap and translated in both callbacks: names to ids when writing
            // the model, and ids to names when building the resource. Machines, channels, tenants,
            // accounts, certificates and dashboard configuration follow the same pattern.
            Map<TeamResource, Team>()
                .DoNotMap(team => team.TenantTags)
                .EnrichModel((team, resource, ctx) =>
                {
                    // Posted names are translated without filtering, so whatever
                    // GetTagIdFromCanonicalTagName returns for an unknown name is what gets
                    // stored.
                    team.TenantTags.ReplaceAll(resource.TenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((team, resource, ctx) =>
                {
                    // NotNull drops every id for which no canonical name comes back, so a stored
                    // tag that has no name is left out of the response.
                    resource.TenantTags.ReplaceAll(team.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Teams.Get, new { id = team.Id }));
                });

            Map<UserRoleResource, UserRole>()
                .EnrichResource((userRole, resource) =>
                {
                    // Each granted permission becomes a sentence, and permissions that support
                    // restrictions list them after it. For example, description D with
                    // restrictions A and B gives "D (restrictable to A, B)". The sentences are
                    // then sorted as strings, so the output does not follow the order of
                    // GrantedPermissions.
                    resource.PermissionDescriptions = userRole.GrantedPermissions
                        .Select(p => new { Description = PermissionInfo.GetDescription(p), Restrictions = PermissionInfo.GetSupportedRestrictions(p) })
                        .Select(p => p.Restrictions.Any() ? $"{p.Description} (restrictable to {string.Join(", ", p.Restrictions)})" : p.Description)
                        .OrderBy(d => d)
                        .ToList();
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.UserRoles.Get, new { id = userRole.Id }));
                });

            Map<InvitationResource, Invitation>()
                .EnrichResource((invitation, resource) =>
                {
                    // The Register link is a web route rather than an API route, and it is built
                    // from the invitation code instead of the id.
                    resource.Links =
                        LinkCollection
                            .Self(UrlTemplate.Resolve(WebRoutes.Api.Users.GetInvitation, new { id = invitation.Id }))
                            .Add("Register", UrlTemplate.Resolve(WebRoutes.Web.Users.Register, new { invitationCode = invitation.InvitationCode }));
                });

            Map<InterruptionResource, Interruption>()
                .EnrichResource((interruption, resource) =>
                {
                    // The responsibility fields are worked out for the principal of the current
                    // request, so the same interruption maps differently for different callers.
                    resource.IsPending = interruption.Status == InterruptionStatus.Pending;
                    var principal = OctopusPrincipal.Current;
                    resource.HasResponsibility = interruption.ResponsibleUserId == principal.Id;
                    // When responsible teams are set, the caller may take responsibility only by
                    // being a member of one of them. Without teams, the caller needs
                    // InterruptionViewSubmit scoped to the interruption's project, environment and
                    // tenant. In that case ResponsibleTeamIds is filled with teams suggested by
                    // the principal instead of stored ids.
                    if (interruption.ResponsibleTeamIds.Any())
                    {
                        resource.CanTakeResponsibility = principal.IsInAnyTeam(interruption.ResponsibleTeamIds);
                        resource.ResponsibleTeamIds = interruption.ResponsibleTeamIds;
                    }
                    else
                    {
                        resource.CanTakeResponsibility = principal.IsAuthorizedFor(Permission.InterruptionViewSubmit, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId);
                        resource.ResponsibleTeamIds = principal.SuggestTeams(Permission.InterruptionViewSubmit, interruption.ProjectId, interruption.EnvironmentId, interruption.TenantId);
                    }
                    
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Get, new { id = interruption.Id }))
                        .Add("Submit", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Submit, new { id = interruption.Id }))
                        .Add("Responsible", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Responsible, new { id = interruption.Id }));
                        
                    // The User link is added only when a responsible user is recorded; a null,
                    // empty or whitespace id leaves it out.
                    if (!string.IsNullOrWhiteSpace(interruption.ResponsibleUserId))
                    {
                        resource.Links.Add("User", UrlTemplate.Resolve(WebRoutes.Api.Users.Get, new { id = interruption.ResponsibleUserId }));
                    }
                });

            Map<DashboardConfigurationResource, DashboardConfiguration>()
                .DoNotMap(config => config.IncludedTenantTags)
                .EnrichModel((config, resource, ctx) =>
                {
                    config.IncludedTenantTags.ReplaceAll(resource.IncludedTenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((config, resource, ctx) =>
                {
                    resource.IncludedTenantTags.ReplaceAll(config.IncludedTenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    // Dashboard configuration has a single self link, which is the route template
                    // itself with no id substituted.
                    resource.Links = LinkCollection.Self(WebRoutes.Api.DashboardConfigurations.Template);
                });

            Map<DeploymentResource, Core.Model.Projects.Deployment>()
                .EnrichResource((deployment, resource) =>
                {
                    // Links point to the related release, environment, project and task by their
                    // stored ids. Artifacts and Interruptions are list routes filtered by the
                    // deployment id through the regarding value.
                    resource.Links =
                        LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Deployments.Get, new { id = deployment.Id }))
                            .Add("Release", UrlTemplate.Resolve(WebRoutes.Api.Releases.Get, new { id = deployment.ReleaseId }))
                            .Add("Environment", UrlTemplate.Resolve(WebRoutes.Api.Environments.Get, new { id = deployment.EnvironmentId }))
                            .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = deployment.ProjectId }))
                            .Add("Task", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Get, new { id = deployment.TaskId }))
                            .Add("Web", UrlTemplate.Resolve(WebRoutes.Web.Deployments.Show, new { id = deployment.Id }))
                            .Add("Artifacts", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index, new { regarding = deployment.Id }))
                            .Add("Interruptions", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Index, new { regarding = deployment.Id }));

                    // The Variables link exists only when the deployment has a manifest variable
                    // set id; a null or empty id leaves it out.
                    if (!string.IsNullOrEmpty(deployment.ManifestVariableSetId))
                    {
                        resource.Links.Add("Variables", UrlTemplate.Resolve(WebRoutes.Api.Variables.Get, new { id = deployment.ManifestVariableSetId }));
                    }
                });

            Map<EnvironmentResource, Core.Model.Environments.DeploymentEnvironment>()
                .EnrichResource((environment, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Environments.Get, new { id = environment.Id }))
                        .Add("Machines", UrlTemplate.Resolve(WebRoutes.Api.Environments.GetMachines, new { id = environment.Id }))
                        .Add("SinglyScopedVariableDetails", UrlTemplate.Resolve(WebRoutes.Api.Environments.GetSinglyScopedVariableDetails, new { id = environment.Id }));
                });

            Map<EventResource, Octopus.Core.Model.Events.Event>()
                .EnrichResource((ev, resource) =>
                {
                    // The event is rendered to HTML by EventFormatter, which is handed an
                    // HTML-encoding function to use while formatting.
                    resource.MessageHtml = Octopus.Core.Model.Events.EventFormatter.ToHtml(ev, Nancy.Helpers.HttpUtility.HtmlEncode);
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Events.Get, new { id = ev.Id }));
                });
            Map<EventCategoryResource, Octopus.Core.Model.Events.EventCategoryDocument>();
            Map<EventGroupResource, Octopus.Core.Model.Events.EventGroupDocument>();

            Map<CertificateConfigurationResource, Octopus.Core.Model.Configuration.CertificateConfiguration>()
               .EnrichResource((cert, resource) =>
               {
                   // The signature algorithm is read from the certificate's X509 form and exposed
                   // by its friendly name.
                   resource.SignatureAlgorithm = cert.AsX509Certificate().SignatureAlgorithm.FriendlyName;
                   resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.CertificateConfiguration.Get, new { id = cert.Id }))
                       .Add("PublicCer", UrlTemplate.Resolve(WebRoutes.Api.CertificateConfiguration.PublicCer, new { id = cert.Id }));
               });

            // The feed base mapping includes the NuGet and Docker sub types. These IncludeSubType
            // calls must come before the Map calls for the sub types further down, because Map
            // looks for an existing definition that includes the pair and inherits from it.
            Map<FeedResource, Octopus.Core.Model.Feed.Feed>().IncludeSubType<NuGetFeedResource, Octopus.Core.Model.NuGet.NuGetFeed>()
                .IncludeSubType<DockerFeedResource, Octopus.Core.Model.Docker.DockerFeed>()
                .EnrichResource((feed, resource) =>
                {
                    // Packages is resolved from the search route. The three Template links use
                    // string Replace on {id} only, so any other placeholders in those routes stay
                    // in the link as they are.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Feeds.Get, new { id = feed.Id }))
                        .Add("Packages", UrlTemplate.Resolve(WebRoutes.Api.Packages.Search, new { id = feed.Id }))
                        .Add("SearchTemplate", WebRoutes.Api.Packages.Search.Replace("{id}", feed.Id))
                        .Add("VersionsTemplate", WebRoutes.Api.Packages.Versions.Replace("{id}", feed.Id))
                        .Add("NotesTemplate", WebRoutes.Api.Packages.Notes.Replace("{id}", feed.Id));
                });
            // Registered after the feed definition that includes it, so Map finds that definition
            // and builds this one with InheritFrom instead of starting empty.
            Map<NuGetFeedResource, Octopus.Core.Model.NuGet.NuGetFeed>();
            Map<DockerFeedResource, Octopus.Core.Model.Docker.DockerFeed>();

            // Endpoint and TenantTags are marked DoNotMap. Of the two, only TenantTags is written
            // back in EnrichModel; the endpoint is only read into the resource, through
            // MachineMapping.
            Map<MachineResource, Octopus.Core.Model.Environments.Machine>()
                .DoNotMap(m => m.Endpoint)
                .DoNotMap(m => m.TenantTags)

                .EnrichModel((machine, resource, ctx) =>
                {
                    machine.TenantTags.ReplaceAll(resource.TenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((machine, resource, ctx) =>
                {
                    resource.TenantTags.ReplaceAll(machine.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    // Health and status are computed from the whole machine by MachineMapping.
                    resource.HealthStatus = MachineMapping.GetMachineStatusSummary(machine);
                    resource.Status = MachineMapping.GetMachineStatus(machine);
                    resource.HasLatestCalamari = machine.HasLatestCalamari;
                    // Roles are sorted in string order before they are exposed.
                    resource.Roles = new ReferenceCollection(machine.Roles.OrderBy(o => o));

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Machines.Get, new { id = machine.Id }))
                        .Add("Connection", UrlTemplate.Resolve(WebRoutes.Api.Machines.GetConnection, new { id = machine.Id }))
                        .Add("TasksTemplate", WebRoutes.Api.Machines.GetTasks.Replace("{id}", machine.Id));

                    // Thumbprint is set for any tentacle endpoint, and Uri only when the endpoint
                    // is also a listening tentacle. Other endpoint kinds leave both fields at
                    // their defaults.
                    var resourceEndpoint = machine.Endpoint;
                    resource.Endpoint = MachineMapping.MapMachineEndpoint(resourceEndpoint, machine);
                    if (resourceEndpoint is Octopus.Core.Model.Environments.Endpoints.TentacleEndpoint tentacleEndpoint)
                    {
                        resource.Thumbprint = tentacleEndpoint.Thumbprint;
                        if (resourceEndpoint is Octopus.Core.Model.Environments.Endpoints.ListeningTentacleEndpoint listeningTentacleEndpoint)
                        {
                            resource.Uri = listeningTentacleEndpoint.Uri.ToString();
                        }
                    }
                });

            // These endpoint sub types are registered with no callbacks of their own.
            Map<CloudServiceEndpointResource, Octopus.Core.Model.Environments.Endpoints.AzureCloudServiceEndpoint>();
            Map<SshEndpointResource, Octopus.Core.Model.Environments.Endpoints.SshEndpoint>();
            Map<OfflineDropEndpointResource, Octopus.Core.Model.Environments.Endpoints.OfflineDropEndpoint>();
            Map<CloudRegionEndpointResource, Octopus.Core.Model.Environments.Endpoints.CloudRegionEndpoint>();
            Map<PollingTentacleEndpointResource, Octopus.Core.Model.Environments.Endpoints.PollingTentacleEndpoint>()
                .EnrichModel((endpoint, resource) =>
                {
                    // A missing TentacleVersionDetails on the posted resource clears the lock: the
                    // null-conditional falls through to false.
                    endpoint.UpgradeLocked = resource.TentacleVersionDetails?.UpgradeLocked ?? false;
                });
            Map<ListeningTentacleEndpointResource, Octopus.Core.Model.Environments.Endpoints.ListeningTentacleEndpoint>()
                .EnrichModel((endpoint, resource) =>
                {
                    endpoint.UpgradeLocked = resource.TentacleVersionDetails?.UpgradeLocked ?? false;
                });
            Map<AzureWebAppEndpointResource, Octopus.Core.Model.Environments.Endpoints.AzureWebAppEndpoint>();

            // The strategies, templates and auto-deploy overrides are marked DoNotMap and handled
            // by hand in the callbacks below.
            Map<ProjectResource, Core.Model.Projects.Project>()
                .DoNotMap(p => p.VersioningStrategy)
                .DoNotMap(p => p.ReleaseCreationStrategy)
                .DoNotMap(s => s.Templates)
                .DoNotMap(p => p.AutoDeployReleaseOverrides)

                .EnrichModel((project, resource, ctx) =>
                {
                    // Templates are rebuilt from scratch on every write. Each posted template
                    // becomes a new parameter model through ApplyToNew, so, unlike action template
                    // parameters, no stored parameter object is kept. A template posted without an
                    // Id gets a fresh GUID from the parameter mapping.
                    project.Templates.Clear();
                    project.Templates.AddRange(resource.Templates.Select(t => ctx.ApplyToNew<Core.Model.Projects.ActionTemplateParameter>(t)));
                    // The overrides are cleared the same way and rebuilt from the posted
                    // environment, tenant and release ids.
                    project.AutoDeployReleaseOverrides.Clear();
                    project.AutoDeployReleaseOverrides.AddRange(resource.AutoDeployReleaseOverrides.Select(
                        r => new Core.Model.Projects.AutoDeployReleaseOverride(r.EnvironmentId, r.TenantId, r.ReleaseId)));
                })
                .EnrichResource((project, resource, ctx) =>
                {
                    // Each strategy is exposed as a new resource object that carries only the
                    // listed fields.
                    resource.VersioningStrategy = new VersioningStrategyResource
                    {
                        DonorPackageStepId = project.VersioningStrategy.DonorPackageStepId,
                        Template = project.VersioningStrategy.Template
                    };

                    resource.ReleaseCreationStrategy = new ReleaseCreationStrategyResource
                    {
                        ReleaseCreationPackageStepId = project.ReleaseCreationStrategy.ReleaseCreationPackageStepId,
                        ChannelId = project.ReleaseCreationStrategy.ChannelId
                    };

                    // Each stored template is converted to a parameter resource in Reference mode,
                    // in stored order.
                    resource.Templates.AddRange(project.Templates.Select(p => ctx.ConvertTo<ActionTemplateParameterResource>(p, ResourceMapperMode.Reference)));
                    resource.AutoDeployReleaseOverrides.AddRange(project.AutoDeployReleaseOverrides.Select(r =>
                        new AutoDeployReleaseOverrideResource(r.EnvironmentId, r.TenantId, r.ReleaseId)));

                    // Releases, Channels, Triggers and OrderChannels substitute only {id} in their
                    // route templates. Progression appends the {?aggregate} query expansion to a
                    // resolved path, so a client can add that parameter.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = project.Id }))
                        .Add("Releases", WebRoutes.Api.Projects.GetReleases.Replace("{id}", project.Id))
                        .Add("Channels", WebRoutes.Api.Projects.GetChannels.Replace("{id}", project.Id))
                        .Add("Triggers", WebRoutes.Api.Projects.GetTriggers.Replace("{id}", project.Id))
                        .Add("OrderChannels", WebRoutes.Api.Projects.OrderChannels.Replace("{id}", project.Id))
                        .Add("Variables", UrlTemplate.Resolve(WebRoutes.Api.Variables.Get, new { id = project.VariableSetId }))
                        .Add("Progression", UrlTemplate.Resolve(WebRoutes.Api.Progression.Get, new { id = project.Id }) + "{?aggregate}")
                        .Add("DeploymentProcess", UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get, new { id = project.DeploymentProcessId }))
                        .Add("Web", UrlTemplate.Resolve(WebRoutes.Web.Projects.Show, new { id = project.Id }))
                        .Add("Logo", UrlTemplate.Resolve(WebRoutes.Api.Projects.Logo, new { id = project.Id }));
                });

            // Library variable set templates are merged by id, the same way action template
            // parameters are, not rebuilt the way project templates are.
            Map<LibraryVariableSetResource, Core.Model.Variables.LibraryVariableSet>()
                .DoNotMap(s => s.Templates)

                .EnrichModel((libraryVariableSet, resource, ctx) =>
                {
                    libraryVariableSet.Templates.ReplaceAll(ActionTemplateParameterMapper(libraryVariableSet.Templates, resource.Templates, ctx).ToList());
                })
                .EnrichResource((libraryVariableSet, resource, ctx) =>
                {
                    resource.Templates.AddRange(libraryVariableSet.Templates.Select(p => ctx.ConvertTo<ActionTemplateParameterResource>(p, ResourceMapperMode.Reference)));
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.LibraryVariableSets.Get, new { id = libraryVariableSet.Id }))
                        .Add("Variables", UrlTemplate.Resolve(WebRoutes.Api.Variables.Get, new { id = libraryVariableSet.VariableSetId }));
                });

            Map<CommunityActionTemplateResource, Core.Model.Projects.CommunityActionTemplate>()
                .EnrichModel((template, resource, ctx) =>
                {
                    // The resource's Type and the model's ActionType hold the same value under
                    // different names, and it is copied by hand in both directions.
                    template.ActionType = resource.Type;

                    template.Parameters.ReplaceAll(ActionTemplateParameterMapper(template.Parameters, resource.Parameters, ctx).ToList());

                    var properties = PropertyValueMapping.WriteProperties(resource.Properties, template.Properties).ToArray();
                    template.Properties.ReplaceAll(properties);
                })
                .EnrichResource((template, resource, ctx) =>
                {
                    resource.Type = template.ActionType;
                    resource.Links =
                        LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.CommunityActionTemplates.Get, new { id = template.Id }))
                            .Add("Logo", UrlTemplate.Resolve(WebRoutes.Api.CommunityActionTemplates.Logo, new { id = template.Id }))
                            .Add("InstalledTemplate", UrlTemplate.Resolve(WebRoutes.Api.CommunityActionTemplates.InstalledTemplate, new { id = template.Id }))
                            .Add("Installation", UrlTemplate.Resolve(WebRoutes.Api.CommunityActionTemplates.Installation, new { id = template.Id }));

                    resource.Properties.AddRange(ReadProperties(template.Properties));
                    resource.Parameters.AddRange(template.Parameters.Select(p => ctx.ConvertTo<ActionTemplateParameterResource>(p, ResourceMapperMode.Reference)));
                });

            Map<ProjectGroupResource, Core.Model.Projects.ProjectGroup>()
                .EnrichResource((group, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.ProjectGroups.Get, new { id = group.Id }))
                        .Add("Projects", UrlTemplate.Resolve(WebRoutes.Api.ProjectGroups.Projects, new { id = group.Id }));
                });

            // SelectedPackages is marked DoNotMap and rebuilt on read with only the step name and
            // version. This definition has no EnrichModel, so packages are not written back from
            // the resource here.
            Map<ReleaseResource, Core.Model.Projects.Release>()
                .DoNotMap(release => release.SelectedPackages)
                .EnrichResource((release, resource) =>
                {
                    // Only the snapshot ids of the library variable sets are exposed, one per
                    // snapshot, in stored order.
                    resource.LibraryVariableSetSnapshotIds = release.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId).ToList();
                    resource.SelectedPackages = release.SelectedPackages.Select(item => new Octopus.Core.Resources.SelectedPackage()
                    {
                        StepName = item.StepName,
                        Version = item.Version
                    }).ToList();
                    // The self link carries a {?force} query expansion, and Deployments
                    // substitutes only {id} in its template. The defect links all take the release
                    // id.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Releases.Get, new { id = release.Id }) + "{?force}")
                        .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = release.ProjectId }))
                        .Add("Progression", UrlTemplate.Resolve(WebRoutes.Api.Releases.Progression, new { id = release.Id }))
                        .Add("Deployments", WebRoutes.Api.Releases.GetDeployments.Replace("{id}", release.Id))
                        .Add("DeploymentTemplate", UrlTemplate.Resolve(WebRoutes.Api.Releases.DeploymentTemplate, new { id = release.Id }))
                        .Add("Artifacts", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index, new { regarding = release.Id }))
                        .Add("ProjectVariableSnapshot", UrlTemplate.Resolve(WebRoutes.Api.Variables.Get, new { id = release.ProjectVariableSetSnapshotId }))
                        .Add("ProjectDeploymentProcessSnapshot", UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get, new { id = release.ProjectDeploymentProcessSnapshotId }))
                        .Add("Web", UrlTemplate.Resolve(WebRoutes.Web.Releases.Show, new { id = release.Id }))
                        .Add("SnapshotVariables", UrlTemplate.Resolve(WebRoutes.Api.Releases.SnapshotVariables, new { id = release.Id }))
                        .Add("Defects", UrlTemplate.Resolve(WebRoutes.Api.Defect.Index, new { id = release.Id }))
                        .Add("ReportDefect", UrlTemplate.Resolve(WebRoutes.Api.Defect.Report, new { id = release.Id }))
                        .Add("ResolveDefect", UrlTemplate.Resolve(WebRoutes.Api.Defect.Resolve, new { id = release.Id }));
                });

            Map<ChannelResource, Core.Model.Projects.Channel>()
                .DoNotMap(channel => channel.Rules)
                .DoNotMap(channel => channel.TenantTags)
                .EnrichModel((channel, resource, ctx) =>
                {
                    channel.TenantTags.ReplaceAll(resource.TenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((channel, resource, ctx) =>
                {
                    resource.TenantTags.ReplaceAll(channel.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    // Each version rule is rebuilt as a resource. Its action ids are turned into
                    // names by passing the channel's project id together with the rule's action
                    // ids.
                    resource.Rules = channel.Rules.Select(rule => new ChannelVersionRuleResource
                    {
                        Id = rule.Id,
                        Actions = ctx.CanonicalActionNameMapper.GetNamesFromIds(channel.ProjectId, rule.Actions).ToReferenceCollection(),
                        VersionRange = rule.VersionRange,
                        Tag = rule.Tag
                    }).ToList();

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Channels.Get, new { id = channel.Id }))
                        .Add("Releases", UrlTemplate.Resolve(WebRoutes.Api.Channels.GetReleases, new { id = channel.Id }))
                        .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = channel.ProjectId }));
                });

            // Action and Filter are marked DoNotMap and are converted to resources through
            // ProjectTriggerMapping when reading.
            Map<ProjectTriggerResource, ProjectTrigger>()
                .DoNotMap(t => t.Action)
                .DoNotMap(t => t.Filter)
                .EnrichModel((trigger, resource, ctx) =>
                {
                })
                .EnrichResource((trigger, resource, ctx) =>
                {
                    resource.Filter = ProjectTriggerMapping.MapTriggerFilter(trigger.Filter);
                    resource.Action = ProjectTriggerMapping.MapTriggerAction(trigger.Action);

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.ProjectTriggers.Get, new { id = trigger.Id }))
                        .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = trigger.ProjectId }));
                });

            Map<MachineFilterResource, MachineFilter>()
                .DoNotMap(f => f.EventCategories)
                .DoNotMap(f => f.EventGroups)
                .EnrichModel((filter, resource, ctx) =>
                {
                    // Names are parsed with Enum.Parse, which is case-sensitive in this form and
                    // throws ArgumentException for a name that is not a member, so one bad entry
                    // fails the whole write. Reading uses ToString, which gives member names back
                    // for defined values.
                    filter.EventCategories.ReplaceAll(resource.EventCategories.Select(c => (Octopus.Core.Model.Events.EventCategory)Enum.Parse(typeof(Octopus.Core.Model.Events.EventCategory), c)));
                    filter.EventGroups.ReplaceAll(resource.EventGroups.Select(g => (Octopus.Core.Model.Events.EventGroup)Enum.Parse(typeof(Octopus.Core.Model.Events.EventGroup), g)));
                })
                .EnrichResource((filter, resource, ctx) =>
                {
                    resource.EventCategories.ReplaceAll(filter.EventCategories.Select(c => c.ToString()));
                    resource.EventGroups.ReplaceAll(filter.EventGroups.Select(g => g.ToString()));
                });

            Map<AutoDeployActionResource, AutoDeployAction>();

            Map<SubscriptionResource, Subscription>()
                .EnrichResource((subscription, resource, ctx) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Subscriptions.Get, new { id = subscription.Id }));
                });
            
            Map<DefectResource, Octopus.Core.Model.Projects.Defect>();

            Map<LifecycleResource, Core.Model.Lifecycles.Lifecycle>()
                .EnrichResource((lifecycle, resource) =>
                {
                    // Each phase is rebuilt field by field as a resource, and the two target
                    // collections go through Clone before they are assigned.
                    resource.Phases.ReplaceAll(lifecycle.Phases.Select(step =>
                        new PhaseResource
                        {
                            Id = step.Id,
                            Name = step.Name,
                            ReleaseRetentionPolicy = step.ReleaseRetentionPolicy,
                            TentacleRetentionPolicy = step.TentacleRetentionPolicy,
                            AutomaticDeploymentTargets = step.AutomaticDeploymentTargets.Clone(),
                            OptionalDeploymentTargets = step.OptionalDeploymentTargets.Clone(),
                            MinimumEnvironmentsBeforePromotion = step.MinimumEnvironmentsBeforePromotion,
                            IsOptionalPhase = step.IsOptionalPhase
                        }));

                    // The self link comes from the lifecycle Template route resolved with the id,
                    // with separate Preview and Projects links.
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Template, new { id = lifecycle.Id }))
                        .Add("Preview", UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Preview, new { id = lifecycle.Id }))
                        .Add("Projects", UrlTemplate.Resolve(WebRoutes.Api.Lifecycles.Projects, new { id = lifecycle.Id }));
                });

            // This callback types its parameters explicitly, while the similar configuration
            // mappings below infer them. Each of these configurations gets a self link resolved
            // from its route with no values supplied.
            Map<SmtpConfigurationResource, Octopus.Core.Model.Smtp.SmtpConfiguration>()
                .EnrichResource((Octopus.Core.Model.Smtp.SmtpConfiguration smtp, SmtpConfigurationResource resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.SmtpConfiguration.Template, new { }));
                });
            
            Map<MaintenanceConfigurationResource, Octopus.Core.Model.Maintenance.MaintenanceConfiguration>()
                .EnrichResource((maintenance, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.MaintenanceConfiguration.Template, new { }));
                });

            Map<FeaturesConfigurationResource, Octopus.Core.Model.Features.FeaturesConfiguration>()
                .EnrichResource((features, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.FeaturesConfiguration.Template, new { }));
                });

            Map<ServerConfigurationResource, Octopus.Core.Model.Server.ServerConfiguration>()
                .EnrichResource((features, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.ServerConfiguration.Template, new { }));
                });

            Map<BuiltInRepositoryConfigurationResource, Octopus.Core.Model.NuGet.BuiltInRepositoryConfiguration>()
                .EnrichResource((cfg, resource) =>
                {
                    // TotalDays is a double and the cast truncates toward zero, so 1.5 days is
                    // exposed as 1. An unset period stays null through the null-conditional.
                    resource.DeleteUnreleasedPackagesAfterDays = (int?) cfg.DeleteUnreleasedPackagesAfter?.TotalDays;
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.BuiltInRepositoryConfiguration.Template, new { }));
                });

            // Arguments and QueueTimeExpiry are marked DoNotMap because their forms differ. The
            // model stores expiry as a duration after queuing and keeps properties apart from the
            // other arguments.
            Map<TaskResource, ServerTask>()
                .DoNotMap(t => t.Arguments)
                .DoNotMap(t => t.QueueTimeExpiry)
                .EnrichModel((task, resource, ctx) =>
                {
                    // The resource carries an absolute expiry time, while the model stores the
                    // span since QueueTime. For example, QueueTime 10:00 with expiry 10:30 stores
                    // 30 minutes. With no expiry, ServerTask.DefaultExpireTime is stored.
                    task.QueueTimeExpiry = resource.QueueTimeExpiry.HasValue 
                        ? resource.QueueTimeExpiry.Value - resource.QueueTime 
                        : ServerTask.DefaultExpireTime;

                    // When no arguments are posted, only the expiry is written, and the stored
                    // arguments and properties are not touched.
                    if (resource.Arguments == null)
                        return;

                    task.SetArguments(resource.Arguments);

                    // On the API, properties travel inside Arguments under the Properties key, but
                    // the model keeps them in task.Properties. The entry is therefore removed from
                    // the model arguments after SetArguments and written separately.
                    if (!resource.Arguments.ContainsKey("Properties"))
                        return;

                    task.Arguments.Remove("Properties");

                    // The posted value can have any object shape, so it is turned into a JObject
                    // and then read as a dictionary using a serializer that has the
                    // PropertyValueResource converter registered.
                    var serializer = new Newtonsoft.Json.JsonSerializer();
                    serializer.Converters.Add(new PropertyValueResource.PropertyValueJsonConverter());
                    var properties = JObject.FromObject(resource.Arguments["Properties"]).ToObject<Dictionary<string, PropertyValueResource>>(serializer);

                    task.Properties.ReplaceAll(PropertyValueMapping.WriteProperties(properties, task.Properties).ToArray());
                })
                .EnrichResource((task, resource) =>
                {
                    // For TimeSpan.MaxValue the resource expiry is left unset. Adding that span to
                    // QueueTime would fall outside DateTimeOffset's range and throw.
                    if (task.QueueTimeExpiry < TimeSpan.MaxValue)
                        resource.QueueTimeExpiry = task.QueueTime + task.QueueTimeExpiry;

                    resource.Arguments = task.GetArguments<Dictionary<string, object>>();

                    // Stored properties are put back under the Properties key, the same place
                    // EnrichModel reads them from. A task with no properties gets no such key.
                    if (task.Properties.Count > 0)
                    {
                        var properties = new Dictionary<string, PropertyValueResource>();
                        properties.AddRange(ReadProperties(task.Properties));

                        resource.Arguments["Properties"] = properties;
                    }

                    resource.HasBeenPickedUpByProcessor = task.State != TaskState.Queued;
                    // Completed shows the formatted completion time when there is one. Otherwise
                    // it shows "Timed out" for a timed-out task, or the state name followed by an
                    // ellipsis, for example "Queued..." for a task that is still queued.
                    resource.Completed = task.CompletedTime != null ? task.CompletedTime.NormalFormatDateAndTime() : task.State == TaskState.TimedOut ? "Timed out" : task.State + "...";
                    // Falls back to QueueTime when no update time is recorded, and the value is
                    // converted to UTC either way.
                    resource.LastUpdatedTime = (task.LastUpdatedTime ?? task.QueueTime).UtcDateTime;
                    resource.Duration = task.GetDuration().FriendlyDuration();
                    // QueuedBehind and Details append query expansions, {?skip} and
                    // {?verbose,tail}, after the id has been resolved.
                    resource.Links =
                        LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Tasks.Get, new { id = task.Id }))
                            .Add("Web", UrlTemplate.Resolve(WebRoutes.Web.Tasks.Show, new { id = task.Id }))
                            .Add("Raw", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Raw, new { id = task.Id }))
                            .Add("Rerun", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Rerun, new { id = task.Id }))
                            .Add("Cancel", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Cancel, new { id = task.Id }))
                            .Add("State", UrlTemplate.Resolve(WebRoutes.Api.Tasks.State, new { id = task.Id }))
                            .Add("QueuedBehind", UrlTemplate.Resolve(WebRoutes.Api.Tasks.QueuedBehind, new { id = task.Id }) + "{?skip}")
                            .Add("Details", UrlTemplate.Resolve(WebRoutes.Api.Tasks.Details, new { id = task.Id }) + "{?verbose,tail}")
                            .Add("Artifacts", UrlTemplate.Resolve(WebRoutes.Api.Artifacts.Index, new { regarding = task.Id }))
                            .Add("Interruptions", UrlTemplate.Resolve(WebRoutes.Api.Interruptions.Index, new { regarding = task.Id }));
                });

            Map<TenantResource, Tenant>()
                .DoNotMap(tenant => tenant.TenantTags)
                .EnrichModel((tenant, resource, ctx) =>
                {
                    tenant.TenantTags.ReplaceAll(resource.TenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                    // Project ids are replaced by the keys of ProjectEnvironments, so the tenant
                    // is linked to exactly the projects listed there.
                    tenant.ProjectIds.ReplaceAll(resource.ProjectEnvironments.Keys);
                }).EnrichResource((tenant, resource, ctx) =>
                {
                    resource.TenantTags.ReplaceAll(tenant.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Tenants.Get, new { id = tenant.Id }))
                        .Add("Variables", UrlTemplate.Resolve(WebRoutes.Api.Tenants.Variables, new { id = tenant.Id }))
                        .Add("Logo", UrlTemplate.Resolve(WebRoutes.Api.Tenants.Logo, new { id = tenant.Id }));
                });

            Map<TagSetResource, Octopus.Core.Model.TagSets.TagSet>()
                .DoNotMap(tagSet => tagSet.Tags)
                .EnrichResource((tagSet, resource, ctx) =>
                {
                    // Tags are rebuilt as resources so each one can carry its canonical name,
                    // looked up by tag id. Unlike the tag lists elsewhere, no NotNull filter is
                    // applied, so a tag whose name lookup gives null keeps that null.
                    resource.Tags = tagSet.Tags.Select(t => new TagResource
                    {
                        Id = t.Id,
                        CanonicalTagName = ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Id),
                        Color = t.Color,
                        Description = t.Description,
                        Name = t.Name,
                        SortOrder = t.SortOrder,
                    }).ToArray();

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.TagSets.Template, new { id = tagSet.Id }));
                });

            // RegisterCommand is included as a sub type with User as its model, so registration
            // commands can be written into a User through this definition.
            Map<UserResource, User>()
                .IncludeSubType<RegisterCommand, User>()
                .EnrichResource((user, resource) =>
                {
                    // IsRequestor is set only when a principal is established for the request;
                    // otherwise it keeps its default value.
                    if (OctopusPrincipal.IsEstablished)
                    {
                        resource.IsRequestor = user.Id == OctopusPrincipal.Current.Id;
                    }
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Users.Get, new { id = user.Id }))
                        .Add("Permissions", UrlTemplate.Resolve(WebRoutes.Api.Users.Permissions, new { id = user.Id }))
                        .Add("ApiKeys", WebRoutes.Api.ApiKeys.Template.Replace("{userId}", user.Id));

                    // The Avatar link is built from the email address by an external route, and
                    // only when an address is present.
                    if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                    {
                        resource.Links.Add("Avatar", UrlTemplate.Resolve(WebRoutes.External.Users.Gravatar(user.EmailAddress), new { }));
                    }

                    // A blank display name falls back to the username.
                    if (string.IsNullOrWhiteSpace(resource.DisplayName))
                    {
                        resource.DisplayName = resource.Username;
                    }

                    resource.CanPasswordBeEdited = user.CanPasswordBeEdited;
                });

            // The account base mapping lists its sub types before their own Map calls below, so
            // those definitions inherit from this one. If more than one definition included the
            // same pair, Map would throw.
            Map<AccountResource, Core.Model.Environments.Accounts.Account>()
                .IncludeSubType<UsernamePasswordAccountResource, Core.Model.Environments.Accounts.UsernamePasswordAccount>()
                .IncludeSubType<AzureSubscriptionAccountResource, Core.Model.Environments.Accounts.AzureAccount>()
                .IncludeSubType<AzureServicePrincipalAccountResource, Core.Model.Environments.Accounts.AzureServicePrincipalAccount>()
                .IncludeSubType<SshKeyPairAccountResource, Core.Model.Environments.Accounts.SshKeyPairAccount>()
                .DoNotMap(acc => acc.TenantTags)
                .EnrichModel((account, resource, ctx) =>
                {
                    account.TenantTags.ReplaceAll(resource.TenantTags.Select(ctx.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((account, resource, ctx) =>
                {
                    resource.TenantTags.ReplaceAll(account.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Accounts.Get, new { id = account.Id }));
                });

            // This callback adds to resource.Links instead of creating the collection, so Links
            // must already be set when it runs. WebSites substitutes only {accountId}.
            Map<AzureSubscriptionAccountResource, Core.Model.Environments.Accounts.AzureAccount>()
                .EnrichResource((account, resource) =>
                {
                    resource.Links = resource.Links.Add("PublicKey", UrlTemplate.Resolve(WebRoutes.Api.Accounts.PublicKey, new { id = account.Id }));
                    resource.Links.Add("CloudServices", UrlTemplate.Resolve(WebRoutes.Api.Accounts.Azure.CloudServices, new { id = account.Id }));
                    resource.Links.Add("StorageAccounts", UrlTemplate.Resolve(WebRoutes.Api.Accounts.Azure.StorageAccounts, new { id = account.Id }));
                    resource.Links.Add("WebSites", WebRoutes.Api.Accounts.Azure.WebSites.Replace("{accountId}", account.Id));
                    resource.Links.Add("FabricApplications", UrlTemplate.Resolve(WebRoutes.Api.Accounts.Azure.FabricApplications, new { id = account.Id }));
                });

            Map<AzureServicePrincipalAccountResource, Core.Model.Environments.Accounts.AzureServicePrincipalAccount>()
                .EnrichResource((account, resource) =>
                {
                    // As for Azure subscription accounts, these links are added to a collection
                    // that must already exist.
                    resource.Links.Add("ResourceGroups", UrlTemplate.Resolve(WebRoutes.Api.Accounts.Azure.ResourceGroups, new { id = account.Id }));
                    resource.Links.Add("WebSites", WebRoutes.Api.Accounts.Azure.WebSites.Replace("{accountId}", account.Id));
                });

            Map<UsernamePasswordAccountResource, Core.Model.Environments.Accounts.UsernamePasswordAccount>();
            Map<SshKeyPairAccountResource, Core.Model.Environments.Accounts.SshKeyPairAccount>();
            // Steps and actions are built by hand as resources. Each step is added to the list
            // before its properties and actions are filled in, which is fine because the list
            // holds that same object.
            Map<DeploymentProcessResource, Core.Model.Projects.DeploymentProcess>()
                .EnrichResource((deploymentProcess, resource, ctx) =>
                {
                    foreach (var step in deploymentProcess.Steps)
                    {
                        var newStep = new DeploymentStepResource
                        {
                            Id = step.Id,
                            Name = step.Name,
                            Condition = step.Condition,
                            StartTrigger = step.StartTrigger,
                            RequiresPackagesToBeAcquired = step.RequiresPackagesToBeAcquired
                        };
                        resource.Steps.Add(newStep);

                        newStep.Properties.AddRange(ReadProperties(step.Properties));

                        newStep.Actions.AddRange(step.Actions.Select(action =>
                        {
                            var newAction = new DeploymentActionResource
                            {
                                Id = action.Id,
                                ActionType = action.ActionType,
                                Name = action.Name,
                                IsDisabled = action.IsDisabled
                            };

                            newAction.Environments.ReplaceAll(action.Environments);
                            newAction.ExcludedEnvironments.ReplaceAll(action.ExcludedEnvironments);
                            newAction.Channels.ReplaceAll(action.Channels);
                            // Action tenant tags are exposed as canonical names, and ids that have
                            // no name are dropped.
                            newAction.TenantTags.ReplaceAll(action.TenantTags.Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());

                            newAction.Properties.AddRange(ReadProperties(action.Properties));
                            return newAction;
                        }));
                    }

                    // The Project link uses the process's OwnerId as the project id.
                    resource.Links =
                        LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.DeploymentProcesses.Get, new { id = deploymentProcess.Id }))
                            .Add("Project", UrlTemplate.Resolve(WebRoutes.Api.Projects.Get, new { id = deploymentProcess.OwnerId }))
                            .Add("Template", WebRoutes.Api.DeploymentProcesses.GetTemplate.Replace("{id}", deploymentProcess.Id));
                });

            // Variables is marked DoNotMap and built only on read; this definition registers no
            // EnrichModel.
            Map<VariableSetResource, Core.Model.Variables.VariableSet>()
                .DoNotMap(s => s.Variables)

                .EnrichResource((variableSet, resource, ctx) =>
                {
                    // The scope value lists are filled only when definitions exist; otherwise
                    // ScopeValues keeps the resource's default. Each list holds the definitions of
                    // one field as id/name references.
                    if (variableSet.ScopeValueDefinitions != null)
                    {
                        resource.ScopeValues =
                            new VariableScopeValues
                            {
                                Actions = GetReferences(ScopeField.Action, variableSet.ScopeValueDefinitions),
                                Environments = GetReferences(ScopeField.Environment, variableSet.ScopeValueDefinitions),
                                Machines = GetReferences(ScopeField.Machine, variableSet.ScopeValueDefinitions),
                                Roles = GetReferences(ScopeField.Role, variableSet.ScopeValueDefinitions),
                                Channels = GetReferences(ScopeField.Channel, variableSet.ScopeValueDefinitions),
                                TenantTags = GetReferences(ScopeField.TenantTag, variableSet.ScopeValueDefinitions)
                            };
                    }

                    foreach (var variable in variableSet.Variables)
                    {
                        // Every variable is marked not editable in the output. A sensitive
                        // variable's value is replaced by null, so only IsSensitive shows that it
                        // has one.
                        var variableResource = new VariableResource
                        {
                            Id = variable.Id,
                            IsEditable = false,
                            Name = variable.Name,
                            IsSensitive = variable.IsSensitive,
                            Value = variable.IsSensitive ? null : variable.Value,
                            Scope = variable.Scope,
                            Type = variable.Type
                        };

                        // A TenantTag scope holds tag ids. It is rebuilt through the scope builder
                        // with canonical names, dropping ids that have no name, while the other
                        // scope fields stay as they were.
                        if (variable.Scope.ContainsKey(ScopeField.TenantTag))
                        {
                            var tags = variable.Scope[ScopeField.TenantTag].Select(ctx.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull();
                            variableResource.Scope = variable.Scope.Builder().Set(ScopeField.TenantTag, new ScopeValue(tags)).Build();
                        }

                        variableResource.Prompt = variable.Prompt;
                        resource.Variables.Add(variableResource);
                    }

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Variables.Get, new { id = variableSet.Id }));
                });

            Map<CalvaDorNodeResource, Core.Model.Clustering.CalvaDorNode>()
                .EnrichResource((serverNode, resource) =>
                {
                    resource.LastSeen = serverNode.LastSeen.NormalFormatDateAndTime();
                    // Offline status is judged against the local time when the mapping runs, so
                    // the same node can map differently on later calls.
                    resource.IsOffline = serverNode.IsOffline(DateTimeOffset.Now);
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.CalvaDorNodes.Get, new { id = resource.Id }));
                });

            Map<MachinePolicyResource, MachinePolicy>()
                .EnrichResource((machinePolicy, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.MachinePolicies.Get, new { id = machinePolicy.Id }))
                        .Add("Machines", UrlTemplate.Resolve(WebRoutes.Api.MachinePolicies.Machines, new { id = machinePolicy.Id }));
                });

            // Password is marked DoNotMap: it is never sent out, and on write the checks below
            // decide whether it changes.
            Map<ProxyResource, Octopus.Core.Model.Environments.Proxy>()
                .DoNotMap(p => p.Password)
                .EnrichModel((proxy, resource) =>
                {
                    // Every write sets the proxy type to HTTP, whatever the resource says.
                    proxy.ProxyType = Halibut.Transport.Proxy.ProxyType.HTTP;

                    // A non-blank NewValue replaces the stored password. A resource whose HasValue
                    // is false clears it. HasValue true with no new value keeps the stored
                    // password.
                    if (!string.IsNullOrWhiteSpace(resource.Password.NewValue))
                        proxy.Password = resource.Password.NewValue;
                    else if (!resource.Password.HasValue)
                        proxy.Password = null;

                    // A blank Username clears both username and password, whatever the password
                    // checks above decided.
                    if (string.IsNullOrWhiteSpace(resource.Username))
                    {
                        proxy.Password = null;
                        proxy.Username = null;
                    }
                })
                .EnrichResource((proxy, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Proxies.Get, new { id = proxy.Id }));
                    // Only whether a password exists is exposed, as HasValue; the value itself is
                    // not. The proxy type is exposed as its enum name.
                    resource.Password = new SensitiveValue {HasValue = !string.IsNullOrWhiteSpace(proxy.Password)};
                    resource.ProxyType = proxy.ProxyType.ToString();
                });

            Map<UpgradeConfigurationResource, UpgradeConfiguration>()
                .EnrichResource((upgrade, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.UpgradeConfiguration.Template, new { }));
                });

            Map<LetsEncryptConfigurationResource, Octopus.Core.Model.LetsEncrypt.LetsEncryptConfiguration>()
                .EnrichResource((configuration, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.LetsEncryptConfiguration.Template, new { }))
                        .Add("Disable", UrlTemplate.Resolve(WebRoutes.Api.LetsEncryptConfiguration.Disable, new { }));
                });

            Map<CertificateResource, Core.Model.Certificate>()
                .DoNotMap(cert => cert.TenantTags)
                .EnrichModel((certificate, resource, context) =>
                {
                    certificate.TenantTags.ReplaceAll(resource.TenantTags.Select(context.CanonicalTagNameMapper.GetTagIdFromCanonicalTagName));
                })
                .EnrichResource((cert, resource, context) =>
                {
                    resource.TenantTags.ReplaceAll(cert.TenantTags.Select(context.CanonicalTagNameMapper.GetCanonicalTagNameFromTagId).NotNull());
                    // The certificate details are read from the parsed X509 certificate each time
                    // a resource is built.
                    resource.Thumbprint = cert.X509Certificate.Thumbprint;
                    resource.NotAfter = cert.X509Certificate.NotAfter;
                    resource.NotBefore = cert.X509Certificate.NotBefore;
                    resource.SubjectDistinguishedName = cert.X509Certificate.SubjectName.ToString();
                    resource.SubjectCommonName = cert.X509Certificate.SubjectName.CommonName;
                    resource.SubjectOrganization = cert.X509Certificate.SubjectName.Organization;
                    resource.IssuerDistinguishedName = cert.X509Certificate.IssuerName.ToString();
                    resource.IssuerCommonName = cert.X509Certificate.IssuerName.CommonName;
                    resource.IssuerOrganization = cert.X509Certificate.IssuerName.Organization;
                    resource.SelfSigned = cert.X509Certificate.SelfSigned;
                    resource.Version = cert.X509Certificate.Version;
                    resource.SerialNumber = cert.X509Certificate.SerialNumber;
                    resource.SignatureAlgorithmName = cert.X509Certificate.SignatureAlgorithmName;
                    resource.SubjectAlternativeNames = cert.X509Certificate.GetSubjectAlternativeNames();

                    // Each certificate in the chain is summarised as a nested resource, in chain
                    // order.
                    resource.CertificateChain = cert.X509CertificateChain.Select(x => new CertificateResource.X509Certificate
                    {
                        Thumbprint = x.Thumbprint,
                        NotAfter = x.NotAfter,
                        NotBefore = x.NotBefore,
                        SubjectDistinguishedName = x.SubjectName.ToString(),
                        IssuerDistinguishedName = x.IssuerName.ToString(),
                        Version = x.Version,
                        SerialNumber = x.SerialNumber,
                        SignatureAlgorithmName = cert.X509Certificate.SignatureAlgorithmName
                    }).ToList();

                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.Certificates.Get, new { id = cert.Id }))
                        .Add("Export", WebRoutes.Api.Certificates.Export.Replace("{id}", cert.Id))
                        .Add("Archive", UrlTemplate.Resolve(WebRoutes.Api.Certificates.Archive, new { id = cert.Id }))
                        .Add("Unarchive", UrlTemplate.Resolve(WebRoutes.Api.Certificates.Unarchive, new { id = cert.Id }))
                        .Add("Usage", UrlTemplate.Resolve(WebRoutes.Api.Certificates.Usage, new { id = cert.Id }))
                        .Add("Replace", UrlTemplate.Resolve(WebRoutes.Api.Certificates.Replace, new { id = cert.Id }));
                });

            Map<UpgradeConfigurationResource, UpgradeConfiguration>()
                .EnrichResource((upgrade, resource) =>
                {
                    resource.Links = LinkCollection.Self(UrlTemplate.Resolve(WebRoutes.Api.UpgradeConfiguration.Template, new { }));
                });

            // Runs once, after the last registration, so every definition, including inherited
            // ones, is checked together.
            ValidateMappings();
        }

        /// <summary>
        /// A versioned template gets a logo link that includes its version; other templates use the
        /// plain logo route by id.
        /// </summary>
        static Href GetActionTemplateLogoUrl(Core.Model.Projects.ActionTemplate template)
        {
            if (template is Core.Model.Projects.ActionTemplateVersion)
                return UrlTemplate.Resolve(WebRoutes.Api.ActionTemplates.VersionedLogo, new { typeOrId = template.Id, version = template.Version });

            return UrlTemplate.Resolve(WebRoutes.Api.ActionTemplates.Logo, new { typeOrId = template.Id });
        }

        /// <summary>
        /// Merges posted parameters into stored ones by Id and yields them in posted order. A
        /// posted parameter with a matching id updates that stored object in place through
        /// ApplyToExisting and is then yielded. One with no match is created with ApplyToNew, which
        /// assigns a GUID when its Id is null. Stored parameters that were not posted are not
        /// yielded. The iterator is lazy, so callers must finish it before changing
        /// existingParameters.
        /// </summary>
        static IEnumerable<Core.Model.Projects.ActionTemplateParameter> ActionTemplateParameterMapper(IList<Core.Model.Projects.ActionTemplateParameter> existingParameters, IList<ActionTemplateParameterResource> newParameters, IResourceMappingContext ctx)
        {
            foreach (var newParameter in newParameters)
            {
                // If stored ids repeat, only the first matching parameter is used.
                var existingParameter = existingParameters.FirstOrDefault(orig => orig.Id.Equals(newParameter.Id));
                if (existingParameter == null)
                {
                    yield return ctx.ApplyToNew<Core.Model.Projects.ActionTemplateParameter>(newParameter);
                }
                else
                {
                    ctx.ApplyToExisting(newParameter, existingParameter);
                    yield return existingParameter;
                }
            }
        }

        /// <summary>
        /// Selects the definitions of one scope field and keeps each as an id/name reference, in
        /// their original order.
        /// </summary>
        static List<ReferenceDataItem> GetReferences(ScopeField field, IEnumerable<Core.Model.Variables.ScopeValueDefinition> scopeValueDefinitions)
        {
            return scopeValueDefinitions
                .Where(v => v.Field == field)
                .Select(v => new ReferenceDataItem(v.Id, v.Name))
                .ToList();
        }

        /// <summary>
        /// Converts each stored property to its resource form under the same key. The sequence is
        /// lazy and is evaluated when the caller adds the pairs.
        /// </summary>
        static IEnumerable<KeyValuePair<string, PropertyValueResource>> ReadProperties(Core.Model.PropertiesDictionary properties)
        {
            return properties.Select(p => new KeyValuePair<string, PropertyValueResource>(p.Key, PropertyValueMapping.ToResource(p.Value)));
        }

        /// <summary>
        /// Collects the errors reported by every registered mapping and throws once with all of
        /// them on separate lines, so a single failure shows every broken definition.
        /// </summary>
        static void ValidateMappings()
        {
            var errors = Mappings.SelectMany(m => m.Value).SelectMany(v => v.ValidateMappings()).ToList();
            if (errors.Count > 0)
            {
                throw new Exception("Invalid mapping configuration: " + Environment.NewLine + string.Join(Environment.NewLine, errors));
            }
        }

        /// <summary>
        /// Converts a model to a resource. A null model throws ResourceNotFoundException, so a
        /// lookup result passed straight in surfaces as not-found. CreateResource picks the
        /// concrete resource type, which may be a sub type. The mapping is then resolved again from
        /// the runtime types of both objects. The mode only becomes a flag telling the mapping
        /// whether Reference was requested.
        /// </summary>
        public TResource ConvertTo<TResource>(object model, ResourceMapperMode mode = ResourceMapperMode.Reference)
        {
            if (model == null)
                throw new ResourceNotFoundException();
            
            var resource = CreateResource<TResource>(model);
            // This instance is passed as the context, so enrich callbacks can use the name mappers
            // and call ConvertTo for nested objects.
            Apply(resource, model, mapping => mapping.ModelToResource(model, resource, this, mode == ResourceMapperMode.Reference));
            return resource;
        }

        /// <summary>
        /// Writes a resource into a loaded model. A null model throws ResourceNotFoundException,
        /// and the mapping is found from the runtime types of both objects.
        /// </summary>
        public void ApplyToExisting<TModel>(object resource, TModel model)
        {
            if (model == null)
                throw new ResourceNotFoundException();

            Apply(resource, model, mapping => mapping.ResourceToExistingModel(resource, model, this));
        }

        /// <summary>
        /// Picks the model class to create. The mapping is found by walking up the resource's base
        /// types. If it was registered for a base resource type, an included sub type whose
        /// resource type equals the runtime type decides the model class. Otherwise the mapping's
        /// own ModelType is created.
        /// </summary>
        private static TModel CreateModel<TModel>(object resource)
        {
            var resourceType = resource.GetType();
            var mapping = GetMapping(resourceType, typeof(TModel));
            if (mapping.ResourceType != resourceType)
            {
                var subType = mapping.IncludedSubTypes.FirstOrDefault(i => i.ResourceType == resourceType);
                if (subType != null)
                {
                    // Activator needs a public parameterless constructor on the chosen type and
                    // throws if there is none.
                    return (TModel)Activator.CreateInstance(subType.ModelType);
                }
            }
            return (TModel)Activator.CreateInstance(mapping.ModelType);
        }

        /// <summary>
        /// Creates the model through CreateModel, then fills it using the mapping found for the two
        /// runtime types.
        /// </summary>
        public TModel ApplyToNew<TModel>(object resource)
        {
            var model = CreateModel<TModel>(resource);

            Apply(resource, model, mapping => mapping.ResourceToNewModel(resource, model, this));

            return model;
        }

        /// <summary>
        /// Picks the resource class for a model. GetReverseMapping returns the best definition for
        /// the requested resource type. If that definition's model type still differs from the
        /// runtime type, an included sub type with exactly that model type supplies the resource
        /// class. For example, if NuGetFeed derives from Feed, a NuGetFeed requested as
        /// FeedResource resolves to the NuGetFeedResource definition, and a NuGetFeedResource is
        /// created.
        /// </summary>
        private static TResource CreateResource<TResource>(object model)
        {
            var modelType = model.GetType();
            var mapping = GetReverseMapping(typeof(TResource), modelType);
            if (mapping.ModelType != modelType)
            {
                var subType = mapping.IncludedSubTypes.FirstOrDefault(i => i.ModelType == modelType);
                if (subType != null)
                {
                    return (TResource)Activator.CreateInstance(subType.ResourceType);
                }
            }
            return (TResource)Activator.CreateInstance(mapping.ResourceType);
        }

        /// <summary>
        /// Both conversion directions end here. The mapping is chosen from the runtime types of
        /// both objects, not from generic arguments.
        /// </summary>
        private static void Apply(object resource, object model, Action<ResourceMapping> mappingAction)
        {
            var mapping = GetMapping(resource.GetType(), model.GetType());
            mappingAction.Invoke(mapping);
        }

        /// <summary>
        /// Walks from the resource type up through its base classes. At each level that has
        /// registrations, it takes the first mapping whose model type, or one of its included sub
        /// type model types, is the requested model type or derives from it. The nearest resource
        /// type wins, and within a level registration order decides. Throws ArgumentException when
        /// no level matches.
        /// </summary>
        private static ResourceMapping GetMapping(Type resourceType, Type modelType)
        {
            for (var type = resourceType; type != null; type = type.BaseType)
            {
                if (Mappings.TryGetValue(type, out var mappings))
                {
                    var mapping = mappings
                        .FirstOrDefault(t => modelType.IsAssignableFrom(t.ModelType) || t.IncludedSubTypes.Any(i => modelType.IsAssignableFrom(i.ModelType)));
                    if (mapping != null)
                        return mapping;
                }
            }

            throw new ArgumentException("No mapping is defined for " + resourceType.Name + " -> " + modelType.FullName);
        }

        /// <summary>
        /// Looks up only the exact resource type requested, with no walk up base types. It takes
        /// the first mapping whose model type is the runtime model type or one of its bases. If
        /// that match is not exact, it looks for an included sub type with exactly that model type
        /// and a resource type that fits the request. That sub type's own registration is
        /// preferred; failing that, the base mapping is returned.
        /// </summary>
        static ResourceMapping GetReverseMapping(Type resourceType, Type modelType)
        {
            if (!Mappings.TryGetValue(resourceType, out var possibleMappings))
                throw new ArgumentException("No mapping is defined for the resource type: " + resourceType.FullName);

            var mapping = possibleMappings.FirstOrDefault(t => t.ModelType.IsAssignableFrom(modelType));
            if (mapping == null)
                throw new ArgumentException("No reverse-mapping found for " + modelType.FullName + " -> " + resourceType.FullName);

            if (mapping.ModelType == modelType)
                return mapping;

            var subType = mapping.IncludedSubTypes.FirstOrDefault(m => m.ModelType == modelType && resourceType.IsAssignableFrom(m.ResourceType));
            if (subType != null && Mappings.TryGetValue(subType.ResourceType, out var subTypeMappings))
            {
                var subTypeMapping = subTypeMappings.FirstOrDefault(m => m.ModelType == modelType);
                if (subTypeMapping != null)
                    return subTypeMapping;
            }

            return mapping;
        }

        /// <summary>
        /// Creates and stores a definition for one resource/model pair. An existing definition that
        /// already includes this pair as a sub type becomes its parent through InheritFrom. Two or
        /// more such parents throw NotSupportedException, and none gives a fresh definition.
        /// </summary>
        static ResourceMapping<TResource, TModel, IResourceMappingContext> Map<TResource, TModel>() where TResource : class, IResource where TModel : class
        {
            var resourceType = typeof(TResource);
            var modelType = typeof(TModel);

            // Every registered definition is checked, but only those registered so far, which is
            // why a base mapping must include its sub types before they are mapped.
            var subTypeMappings = Mappings.Values.SelectMany(x => x).Where(m => m.SubTypeHasBeenIncluded(resourceType, modelType)).ToList();
            if (subTypeMappings.Count > 1)
            {
                throw new NotSupportedException("Multiple inheritance of mappings is not supported. " + resourceType.FullName + " -> " + modelType.FullName);
            }

            var mapping = subTypeMappings.Any() ? subTypeMappings[0].InheritFrom<TResource, TModel, IResourceMappingContext>() : ResourceMapping.Create<TResource, TModel, IResourceMappingContext>();

            // A resource type can be registered against several model types. Each new definition
            // is appended to that type's list, so lookups see earlier registrations first.
            if (!Mappings.ContainsKey(typeof(TResource))) Mappings.Add(typeof(TResource), new List<ResourceMapping>());
            Mappings[typeof(TResource)].Add(mapping);
            return mapping;
        }
    }
}
