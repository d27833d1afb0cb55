/*
 * Maps stored variable sets to API resources. The general Create dispatches on the concrete
 * variable set type to a typed overload. Each overload builds the matching resource, fills the
 * shared fields through MapCommonVariablesFields and sets a self link. The shared mapper copies
 * identity, owner, version and modification metadata, and turns scope value definitions into
 * per-field reference lists. It also converts each variable, hiding sensitive values and rewriting
 * tenant tag scopes from tag ids to canonical tag names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables.Mapping
{
    public class CreateVariableSetResourceFromVariableSet : ICreateVariableSetResourceFromVariableSet
    {
        /// <summary>
        /// Used to turn tenant tag ids in variable scopes into canonical tag names.
        /// </summary>
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateVariableSetResourceFromVariableSet(ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public VariableSetResource Create(VariableSet source)
        {
            // The first matching type arm wins, and a VariableSet of any other type throws
            // InvalidOperationException.
            return source switch
            {
                DeploymentVariables deploymentVariables => Create(deploymentVariables),
                LibraryVariables lib => Create(lib),
                ProjectVariables pro => Create(pro),
                RunbookRunVariables pro => Create(pro),
                _ => throw new InvalidOperationException("Cannot map VariableSet to unknown type")
            };
        }
        public DeploymentVariablesResource Create(DeploymentVariables source)
        {
            var variableSetResource = new DeploymentVariablesResource();
            MapCommonVariablesFields(source, variableSetResource, canonicalTagNameMapper);
            // The self link points at the space's variables route, keyed by the legacy string form
            // of the set id.
            variableSetResource.Links = LinkCollection.Self(Route.Api.ForSpace(source.SpaceId).Variables.Get.Resolve(new { id = source.Id.ToLegacyStringId() }, false));
            return variableSetResource;
        }

        public LibraryVariablesResource Create(LibraryVariables source)
        {
            var variableSetResource = new LibraryVariablesResource();
            MapCommonVariablesFields(source, variableSetResource, canonicalTagNameMapper);
            variableSetResource.Links = LinkCollection.Self(Route.Api.ForSpace(source.SpaceId).Variables.Get.Resolve(new { id = source.Id.ToLegacyStringId() }, false));
            return variableSetResource;
        }

        public ProjectVariablesResource Create(ProjectVariables source)
        {
            var variableSetResource = new ProjectVariablesResource();
            MapCommonVariablesFields(source, variableSetResource, canonicalTagNameMapper);
            // A project set that is not frozen links to its project's variables route, found by
            // project path. A frozen one links by set id, like the other types.
            if (!source.IsFrozen)
            {
                var projectRoutesForProject = Route.Api.ForSpace(source.SpaceId).ForProject(source.ProjectPath);
                variableSetResource.Links = LinkCollection.Self(projectRoutesForProject.Variables.Get.Resolve(new { }, false));
            }
            else
            {
                variableSetResource.Links = LinkCollection.Self(Route.Api.ForSpace(source.SpaceId).Variables.Get.Resolve(new { id = source.Id.ToLegacyStringId() }, false));
            }
            return variableSetResource;
        }

        public RunbookRunVariablesResource Create(RunbookRunVariables source)
        {
            var variableSetResource = new RunbookRunVariablesResource();
            MapCommonVariablesFields(source, variableSetResource, canonicalTagNameMapper);
            variableSetResource.Links = LinkCollection.Self(Route.Api.ForSpace(source.SpaceId).Variables.Get.Resolve(new { id = source.Id.ToLegacyStringId() }, false));
            return variableSetResource;
        }

        /// <summary>
        /// Static, so it takes the tag mapper as a parameter instead of using the instance field.
        /// It appends to target.Variables, so that list must already exist, and any entries already
        /// in it are kept.
        /// </summary>
        public static void MapCommonVariablesFields(VariableSet source, VariableSetResource target, ICanonicalTagNameMapper tagNameMapper)
        {
            target.Id = source.Id.ToLegacyStringId();
            target.SpaceId = source.SpaceId;
            target.OwnerId = source.OwnerId;

            target.Version = source.Version;

            // LastModifiedBy and LastModifiedOn come from the set's metadata, not from its own
            // properties.
            var metadata = source.GetMetadata();
            target.LastModifiedBy = metadata.LastModifiedBy;
            target.LastModifiedOn = metadata.LastModifiedOn;

            // When the set has no scope value definitions, ScopeValues is left as the target
            // already had it.
            if (source.ScopeValueDefinitions is not null)
            {
                target.ScopeValues = new VariableScopeValues
                {
                    Actions = GetReferences(ScopeField.Action, source.ScopeValueDefinitions),
                    Environments = GetReferences(ScopeField.Environment, source.ScopeValueDefinitions),
                    Machines = GetReferences(ScopeField.Machine, source.ScopeValueDefinitions),
                    Roles = GetReferences(ScopeField.Role, source.ScopeValueDefinitions),
                    Channels = GetReferences(ScopeField.Channel, source.ScopeValueDefinitions),
                    TenantTags = GetReferences(ScopeField.TenantTag, source.ScopeValueDefinitions),
                };
            }

            foreach (var variable in source.Variables)
            {
                // Each variable resource is marked not editable, and a sensitive variable's value
                // is set to null so the value is not included in the resource.
                var varResource =
                    new VariableResource
                    {
                        Id = variable.Id,
                        IsEditable = false,
                        Name = variable.Name,
                        IsSensitive = variable.IsSensitive,
                        Value = variable.IsSensitive ? null : variable.Value,
                        Scope = variable.Scope,
                        Type = variable.Type,
                        Description = variable.Description
                    };

                // Only tenant tag scopes are rewritten; other scope fields are copied as they are.
                if (variable.Scope.ContainsKey(ScopeField.TenantTag))
                {
                    // Tag ids with no canonical name map to null and are dropped. For example, a
                    // scope of two ids where one is unknown keeps a single name.
                    var variableScopeValue = variable.Scope[ScopeField.TenantTag]
                        .Select(id => tagNameMapper.GetCanonicalTagNameFromTagId(id))
                        .WhereNotNull();

                    // Builds a scope from the variable's scope with the tenant tag entry replaced,
                    // and assigns it in place of the Scope set above.
                    varResource.Scope = variable.Scope.Builder()
                        .Set(ScopeField.TenantTag, new ScopeValue(variableScopeValue))
                        .Build();
                }

                varResource.Prompt = variable.Prompt;
                target.Variables.Add(varResource);
            }
        }

        /// <summary>
        /// Selects the definitions for one scope field as id and name pairs, in input order. A
        /// field with no definitions yields an empty list.
        /// </summary>
        static List<ReferenceDataItem> GetReferences(ScopeField field, IEnumerable<ScopeValueDefinition> scopeValueDefinitions)
        {
            return scopeValueDefinitions.Where(v => v.Field == field).Select(v => new ReferenceDataItem(v.Id, v.Name)).ToList();
        }
    }
}
